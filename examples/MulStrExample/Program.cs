// Prints what fenvania.MulStr finds for the program folder it is run in (see README.md).
using System;
using fenvania;

namespace MulStrExample
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("language: " + MulStr.GetLanguageID());
            foreach (string id in args)
            {
                Console.WriteLine(id + ": " + MulStr.GetStr(id));
            }
            Console.WriteLine("EULA: " + MulStr.GetEULAPath());
            Console.WriteLine("License Agreement: " + MulStr.GetLicenseAgreementPath());
        }
    }
}
