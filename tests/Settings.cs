using Microsoft.Win32;
using Xunit;

// The registry, the current folder and the environment are the whole process's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class VibeKey
    {
        /// <summary>
        /// Sets a value under HKCU\software\briveria\vibe, or deletes it when value is null. Closing the key
        /// writes it out for the processes that a test starts.
        /// </summary>
        public static void Set(string name, string value)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("software\\briveria\\vibe");
            if (value == null)
            {
                key.DeleteValue(name, false);
            }
            else
            {
                key.SetValue(name, value);
            }
            key.Close();
        }
    }
}
