/*
 * Finds localized text and license documents for the program, choosing a four-hex-digit language
 * ID and falling back to "0409" files when the language's own file is absent. The program folder
 * comes from the HKCU value "startpath" under software\BRIVERIA\Vibe; GetDataPath rebuilds and
 * stores it from the current directory when the value is missing or points to no file. The
 * language ID comes from the "testlcid" value when it is non-empty, otherwise from the system UI
 * language. GetStr caches parsed XML in static fields and writes a "locale" registry value, while
 * GetStrByLagId parses the file again on each call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Globalization;
using Microsoft.Win32;
namespace fenvania
{
    public class MulStr
    {
        /// <summary>
        /// Parsed 0409.xml, loaded by the first GetStr call that needs the fallback and reused
        /// after that.
        /// </summary>
        private static XmlDocument rss0409Doc;
        /// <summary>
        /// Parsed language file, loaded once by GetStr and reused on later calls, even if
        /// GetLanguageID later returns a different ID.
        /// </summary>
        private static XmlDocument rssstrlagidDoc;

        /// <summary>
        /// Returns the system UI LANGID (a 16-bit value, e.g. 0x0409) widened to uint;
        /// GetLanguageID turns it into hex text.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetSystemDefaultUILanguage")]
        public static extern uint GetSystemDefaultUILanguage();

        public static string GetEULAPath()
        {
            string path;
            string languageID = GetLanguageID();
            string dataPath = GetDataPath();
            // Cuts the executable name off the GetDataPath result, e.g. "C:\App\FenvaNia2.0.exe"
            // becomes "C:\App", then adds the backslash back. If the result has no backslash,
            // Substring(0, -1) throws before the try, so the exception reaches the caller.
            dataPath = dataPath.Substring(0, dataPath.LastIndexOf("\\"));
            dataPath = dataPath + "\\";
            try
            {
                // Looks for EULA\<id>.rtf first, e.g. "EULA\0411.rtf", then EULA\0409.rtf, and
                // returns "" when neither exists.
                if (!File.Exists(dataPath + "EULA\\" + languageID + ".rtf"))
                {
                    if (!File.Exists(dataPath + "EULA\\0409.rtf"))
                    {
                        return "";
                    }
                    return (dataPath + "EULA\\0409.rtf");
                }
                path = dataPath + "EULA\\" + languageID + ".rtf";
            }
            catch
            {
                path = "";
            }
            return path;
        }
        /// <summary>
        /// Same lookup as the parameterless overload, but the caller's LagId is used as given
        /// instead of GetLanguageID.
        /// </summary>
        public static string GetEULAPath(string LagId)
        {
            string path;
            string dataPath = GetDataPath();
            dataPath = dataPath.Substring(0, dataPath.LastIndexOf("\\"));
            dataPath = dataPath + "\\";
            try
            {
                if (!File.Exists(dataPath + "EULA\\" + LagId + ".rtf"))
                {
                    if (!File.Exists(dataPath + "EULA\\0409.rtf"))
                    {
                        return "";
                    }
                    return (dataPath + "EULA\\0409.rtf");
                }
                path = dataPath + "EULA\\" + LagId + ".rtf";
            }
            catch
            {
                path = "";
            }
            return path;
        }

        private static void initRssDoc(ref XmlDocument rssDoc,string path)
        {
            // The document is created here and assigned through ref so the static cache field
            // itself is filled; a null XmlResolver keeps Load from fetching external DTDs or
            // entities.
            rssDoc = new XmlDocument();
            rssDoc.XmlResolver = null;
            rssDoc.Load(path);
        }
        public static string GetStr(string StrId)
        {
            string languageID = GetLanguageID();
            string dataPath = GetDataPath();
            dataPath = dataPath.Substring(0, dataPath.LastIndexOf("\\"));
            dataPath += "\\";
            string innerText = "";
            try
            {
                // A missing language file falls back to 0409.xml; if that is missing too, locale
                // is set to en_US and "" is returned.
                if (!File.Exists(dataPath + "MulStr\\" + languageID + ".xml"))
                {
                    if (!File.Exists(dataPath + "MulStr\\0409.xml"))
                    {
                        createRegKey("software\\BRIVERIA\\Vibe");
                        SetKeyValue("software\\BRIVERIA\\Vibe", "locale", "en_US");
                        return innerText;
                    }
                    if (rss0409Doc == null)
                    {
                        initRssDoc(ref rss0409Doc, dataPath + "MulStr\\0409.xml");
                    }

                    // The XPath is relative to the document node, so the root element must be
                    // FenvaNia_MulLang and StrId must name a child element. An unknown StrId gives
                    // a null node, and the NullReferenceException is swallowed below, so "" comes
                    // back and the locale write is skipped.
                    innerText = rss0409Doc.SelectSingleNode("FenvaNia_MulLang/" + StrId).InnerText;
                    createRegKey("software\\BRIVERIA\\Vibe");
                    SetKeyValue("software\\BRIVERIA\\Vibe", "locale", "en_US");
                    return innerText;
                }
                else
                {
                    if (rssstrlagidDoc == null)
                    {
                        initRssDoc(ref rssstrlagidDoc, dataPath + "MulStr\\" + languageID + ".xml");
                    }

                    innerText = rssstrlagidDoc.SelectSingleNode("FenvaNia_MulLang/" + StrId).InnerText;
                    // The locale comes from the installed UI culture, not from languageID; for
                    // example "zh-CN" is stored as "zh_CN".
                    string lcid = CultureInfo.InstalledUICulture.Name.Replace("-", "_");
                    createRegKey("software\\BRIVERIA\\Vibe");
                    SetKeyValue("software\\BRIVERIA\\Vibe", "locale", lcid);
                }
              
            }
            catch
            {
            }
            return innerText;
        }

        /// <summary>
        /// Unlike GetStr, nothing is cached and no "locale" value is written; each call loads the
        /// file again.
        /// </summary>
        public static string GetStrByLagId(string StrId,string LagId)
        {
            string dataPath = GetDataPath();
            dataPath = dataPath.Substring(0, dataPath.LastIndexOf("\\"));
            dataPath = dataPath + "\\";
            string innerText = "";
            try
            {
                if (!File.Exists(dataPath + "MulStr\\" + LagId + ".xml"))
                {
                    if (!File.Exists(dataPath + "MulStr\\0409.xml"))
                    {
                        return innerText;
                    }
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(dataPath + "MulStr\\0409.xml");
                    innerText = document.SelectSingleNode("FenvaNia_MulLang/" + StrId).InnerText;
                }
                else
                {
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(dataPath + "MulStr\\" + LagId + ".xml");
                    innerText = document.SelectSingleNode("FenvaNia_MulLang/" + StrId).InnerText;
                }
            }
            catch
            {
            }
            return innerText;
        }

        public static string ReadKeyFromReg(string strItem, string strkey)
        {
            // Creating the key first keeps OpenSubKey in IsRegeditKeyExist from returning null.
            createRegKey(strItem);
            if (IsRegeditKeyExist(strItem, strkey))
            {
                return getItemValue(strItem, strkey);
            }
            return "";
        }
        public static string GetLanguageID()
        {
            string languageID;
            try
            {
                 string strItem = @"software\BRIVERIA\Vibe";
                string strkey = "testlcid";
                // A non-empty testlcid value overrides the system language and is used verbatim,
                // with no format check.
                string testlcid = ReadKeyFromReg(strItem, strkey);
                if (testlcid != "")
                {
                    languageID = testlcid;
                }
                else
                {
                    uint systemDefaultUILanguage = GetSystemDefaultUILanguage();
                    // "X000" is hex with precision 0, so there is no zero padding: 0x0409 gives
                    // "409", which the next step pads to "0409". One or two digits are left as
                    // they are, and more than four keep only the last four, e.g. "10409" becomes
                    // "0409".
                    languageID = string.Format("{0:X000}", systemDefaultUILanguage);
                    if (languageID.Length == 3)
                    {
                        languageID = "0" + languageID;
                    }
                    else if (languageID.Length > 4)
                    {
                        languageID = languageID.Remove(0, languageID.Length - 4);
                    }
                }
            }
            catch
            {
                // If the registry read throws, the same conversion runs without the override.
                uint systemDefaultUILanguage = GetSystemDefaultUILanguage();
                languageID = string.Format("{0:X000}", systemDefaultUILanguage);
                if (languageID.Length == 3)
                {
                    languageID = "0" + languageID;
                }
                else if (languageID.Length > 4)
                {
                    languageID = languageID.Remove(0, languageID.Length - 4);
                }
            }
            return languageID;
        }

        public static string GetLicenseAgreementPath()
        {
            string path;
            string languageID = GetLanguageID();
            string dataPath = GetDataPath();
            dataPath = dataPath.Substring(0, dataPath.LastIndexOf("\\")) + "\\";
            try
            {
                // Same fallback order as GetEULAPath, under EULA\License Agreement\.
                if (!File.Exists(dataPath + "EULA\\License Agreement\\" + languageID + ".rtf"))
                {
                    if (!File.Exists(dataPath + "EULA\\License Agreement\\0409.rtf"))
                    {
                        return "";
                    }
                    return (dataPath + "EULA\\License Agreement\\0409.rtf");
                }
                path = dataPath + "EULA\\License Agreement\\" + languageID + ".rtf";
            }
            catch
            {
                path = "";
            }
            return path;
        }
        private static string GetDataPath()
        {
            string path = "";
            string strItem = @"software\BRIVERIA\Vibe";
            string strkey = "startpath";
            createRegKey(strItem);
            if (IsRegeditKeyExist(strItem, strkey))
            {
                path = getItemValue(strItem, strkey);
                // A stored path is reused only if it is non-empty and the file still exists;
                // otherwise it is rebuilt and saved below.
                if ((path != "") && File.Exists(path))
                {
                    return path;
                }
                // Both branches rebuild the same way: first CurrentDirectory\FenvaNia2.0.exe if
                // that file exists, otherwise a name derived by GetTrueStrPath, which is stored
                // without any existence check.
                path = Environment.CurrentDirectory + @"\FenvaNia2.0.exe";
                if (File.Exists(path))
                {
                    SetKeyValue(strItem, strkey, path);
                    return path;
                }
                path = Environment.CurrentDirectory;
                path = GetTrueStrPath(path) + @"\FenvaNia2.0.exe";
                SetKeyValue(strItem, strkey, path);
                return path;
            }
            path = Environment.CurrentDirectory + @"\FenvaNia2.0.exe";
            if (File.Exists(path))
            {
                SetKeyValue(strItem, strkey, path);
                return path;
            }
            path = Environment.CurrentDirectory;
            // Example: CurrentDirectory "C:\Program Files\Briveria Vibe" without the exe stores
            // "C:\Program Files\FenvaNia\FenvaNia2.0.exe".
            path = GetTrueStrPath(path) + @"\FenvaNia2.0.exe";
            SetKeyValue(strItem, strkey, path);
            return path;
        }
        /// <summary>
        /// If the last folder of the path matches the shown name, ignoring case, that folder is
        /// swapped for "FenvaNia". Any other path is returned unchanged.
        /// </summary>
        private static string GetTrueStrPath(string path)
        {
            // With no backslash, lastSeparator is -1, so folderName is the whole string and the
            // kept prefix is empty.
            int lastSeparator = path.LastIndexOf(@"\");
            string folderName = path.Substring(lastSeparator + 1);
            if (folderName.ToLower() == "briveria vibe")
            {
                path = path.Substring(0, lastSeparator + 1) + "FenvaNia";
            }
            return path;
        }    
        private static void createRegKey(string strItem)
        {
            RegistryKey key = Registry.CurrentUser;
            // CreateSubKey opens the key or creates it under HKCU, and the handle is closed right
            // away; callers only need the key to exist.
            key.CreateSubKey(strItem).Close();
        }
        private static string getItemValue(string strItem, string strkey)
        {
            RegistryKey key = Registry.CurrentUser;
            RegistryKey subKey = key.OpenSubKey(strItem);
            // Opened read-only; callers check with IsRegeditKeyExist first, so GetValue is not
            // null here.
            string value = subKey.GetValue(strkey).ToString();
            subKey.Close();
            return value;
        }
        private static bool SetKeyValue(string strItem, string strkey, string strValue)
        {
            try
            {
                RegistryKey key = Registry.CurrentUser;
                // Opened writable; any failure, such as a missing key making subKey null, is
                // caught and returns false.
                RegistryKey subKey = key.OpenSubKey(strItem, true);
                subKey.SetValue(strkey, strValue);
                subKey.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true when strkeyname has a direct child key named stritem, compared
        /// case-sensitively.
        /// </summary>
        private static bool IsRegeditItemExist(string strkeyname, string stritem)
        {
            string[] subKeyNames;
            RegistryKey key = Registry.CurrentUser;
            RegistryKey subKey = key.OpenSubKey(strkeyname);
            subKeyNames = subKey.GetSubKeyNames();
            foreach (string str in subKeyNames)
            {
                if (str == stritem)
                {
                    key.Close();
                    return true;
                }
            }
            key.Close();
            return false;
        }
        /// <summary>
        /// Value names are compared case-sensitively with ==. The key must already exist, or subKey
        /// is null and GetValueNames throws.
        /// </summary>
        private static bool IsRegeditKeyExist(string strItem, string strkey)
        {
            string[] valueNames;
            RegistryKey key = Registry.CurrentUser;
            RegistryKey subKey = key.OpenSubKey(strItem);
            valueNames = subKey.GetValueNames();
            foreach (string str in valueNames)
            {
                if (str == strkey)
                {
                    subKey.Close();
                    return true;
                }
            }
            subKey.Close();
            return false;
        }
    }
}
