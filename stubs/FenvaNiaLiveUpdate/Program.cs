// Stand-in for the maker's updater FenvaNiaLiveUpdate.exe, which QuaneVia starts: it updates nothing
// and only appends the arguments it was started with to FenvaNiaLiveUpdate.log in its current folder.
using System;
using System.IO;

namespace FenvaNiaLiveUpdate
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            File.AppendAllText("FenvaNiaLiveUpdate.log", string.Join(" ", args) + Environment.NewLine);
        }
    }
}
