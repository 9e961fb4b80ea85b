/*
 * Builds two program folders under the temp path and checks MulStr's string lookup, EULA and
 * license paths, language id and registry reads against them. The folder is chosen through the
 * vibe registry key: Use writes startpath and testlcid before each call to MulStr. The "full"
 * folder holds MulStr/0409.xml and 0411.xml and an rtf for both languages in EULA and in
 * EULA/License Agreement. The "empty" folder holds only the program file, so every lookup in it
 * fails.
 */
using System;
using System.IO;
using fenvania;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MulStr keeps the language documents that GetStr loads for the life of the process, so all its tests read
    /// one program folder; a second folder holds only the program.
    /// </summary>
    public class MulStrTests
    {
        /// <summary>
        /// Static initializers run once for the class, so both folders are built once and kept for
        /// every test.
        /// </summary>
        private static readonly string Full = MakeProgramFolder("full");
        private static readonly string Empty = MakeProgramFolder("empty");

        private static string MakeProgramFolder(string name)
        {
            // A new GUID-named parent keeps runs apart; the last part of the path is the name
            // given.
            string folder = Path.Combine(Path.GetTempPath(), "mulstr-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(folder);
            // An empty file with the program's name, which Use points startpath at.
            File.WriteAllText(Path.Combine(folder, "FenvaNia2.0.exe"), "");
            if (name == "full")
            {
                Directory.CreateDirectory(Path.Combine(folder, "MulStr"));
                Directory.CreateDirectory(Path.Combine(folder, "EULA", "License Agreement"));
                File.WriteAllText(Path.Combine(folder, "MulStr", "0409.xml"), "<FenvaNia_MulLang><ok>OK</ok></FenvaNia_MulLang>");
                File.WriteAllText(Path.Combine(folder, "MulStr", "0411.xml"), "<FenvaNia_MulLang><ok>Hai</ok></FenvaNia_MulLang>");
                // The "License Agreement/" entries land in the EULA/License Agreement subfolder
                // created above, so each language has both kinds of rtf.
                foreach (string eula in new[] { "0409.rtf", "0411.rtf", "License Agreement/0409.rtf", "License Agreement/0411.rtf" })
                {
                    File.WriteAllText(Path.Combine(folder, "EULA", eula), "{\\rtf1 EULA}");
                }
            }
            return folder;
        }

        /// <summary>
        /// Points the registry's startpath at the folder's program, as a Windows path with a backslash before the
        /// file name, and sets testlcid (deleted when null).
        /// </summary>
        private static void Use(string folder, string testlcid)
        {
            // Joined with a backslash even under Mono, so the expected paths in the tests below
            // also use backslashes after the folder.
            VibeKey.Set("startpath", folder + "\\FenvaNia2.0.exe");
            VibeKey.Set("testlcid", testlcid);
        }

        [Fact]
        public void GetStrReadsTheLanguageFileElse0409()
        {
            // 0411 has its own file, so "ok" reads Hai; 0412 has none, so the lookup falls back to
            // 0409.xml and reads OK.
            Use(Full, "0411");
            Assert.Equal("Hai", MulStr.GetStr("ok"));
            Use(Full, "0412");
            // Deleting locale here means the en_US checked below must be written by the GetStr
            // call that follows.
            VibeKey.Set("locale", null);
            Assert.Equal("OK", MulStr.GetStr("ok"));
            Assert.Equal("en_US", MulStr.ReadKeyFromReg("software\\briveria\\vibe", "locale"));
            // An id absent from the document gives an empty string, not null or an exception.
            Assert.Equal("", MulStr.GetStr("missing"));
        }

        [Fact]
        public void GetStrByLagIdReadsTheGivenLanguageElse0409()
        {
            // testlcid is deleted, so the language comes only from the argument: 0411 reads its
            // file and 0412 falls back to 0409.
            Use(Full, null);
            Assert.Equal("Hai", MulStr.GetStrByLagId("ok", "0411"));
            Assert.Equal("OK", MulStr.GetStrByLagId("ok", "0412"));
        }

        [Fact]
        public void GetEULAPathFallsBackTo0409ThenEmpty()
        {
            Use(Full, "0411");
            // Without an argument the language is testlcid 0411; given 0412, which has no rtf, the
            // path falls back to 0409.
            Assert.Equal(Full + "\\EULA\\0411.rtf", MulStr.GetEULAPath());
            Assert.Equal(Full + "\\EULA\\0409.rtf", MulStr.GetEULAPath("0412"));
            Use(Empty, "0411");
            // Empty has no EULA folder, so even the 0409 fallback fails and the result is an empty
            // string.
            Assert.Equal("", MulStr.GetEULAPath("0411"));
        }

        [Fact]
        public void GetLicenseAgreementPathFallsBackTo0409ThenEmpty()
        {
            Use(Full, "0411");
            Assert.Equal(Full + "\\EULA\\License Agreement\\0411.rtf", MulStr.GetLicenseAgreementPath());
            Use(Full, "0412");
            Assert.Equal(Full + "\\EULA\\License Agreement\\0409.rtf", MulStr.GetLicenseAgreementPath());
            Use(Empty, "0411");
            Assert.Equal("", MulStr.GetLicenseAgreementPath());
        }

        /// <summary>
        /// A set testlcid wins over KERNEL32_UI_LANGUAGE. Otherwise a short value is padded to four
        /// digits (412 gives 0412), and a longer one keeps its last four (12345 gives 2345).
        /// </summary>
        [Theory]
        [InlineData("0411", "412", "0411")]
        [InlineData(null, "412", "0412")]
        [InlineData(null, "12345", "2345")]
        public void GetLanguageIDTakesTestlcidElseTheSystemLanguage(string testlcid, string systemLanguage, string expected)
        {
            Use(Full, testlcid);
            Environment.SetEnvironmentVariable("KERNEL32_UI_LANGUAGE", systemLanguage);
            try
            {
                Assert.Equal(expected, MulStr.GetLanguageID());
            }
            finally
            {
                // Cleared in finally so a failing assertion does not leave the variable behind for
                // later tests.
                Environment.SetEnvironmentVariable("KERNEL32_UI_LANGUAGE", null);
            }
        }

        [Fact]
        public void ReadKeyFromRegGivesTheValueElseEmpty()
        {
            VibeKey.Set("region", "JP");
            Assert.Equal("JP", MulStr.ReadKeyFromReg("software\\briveria\\vibe", "region"));
            // A value that does not exist reads as an empty string.
            Assert.Equal("", MulStr.ReadKeyFromReg("software\\briveria\\vibe", "nosuchvalue"));
        }
    }
}
