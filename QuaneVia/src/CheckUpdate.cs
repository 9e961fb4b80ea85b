/*
 * Asks an update server whether the updater itself or the client component needs updating, and
 * returns the server's manifest XML when it does or an empty string when it doesn't. Each public
 * check builds a small XML request holding the local version and an encrypted random number, picks
 * the server host from the per-user registry or from a lookup service, and posts the request
 * through SendRequestWithHead, which attaches device, session, counter and version headers. A
 * reply is accepted only if it echoes the random number back in plain form and sets updaterequired
 * to 1. Static fields hold the header values and are refreshed on every send.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Management;
namespace QuaneVia
{
    class CheckUpdate
    {
        #region global static variable

        /// <summary>
        /// Assembly in the startup folder whose file version is reported by the updater check and
        /// whose Encryption type produces the request token.
        /// </summary>
        private static string DllName = "AutomaticUpdate.dll";
        private static string ProductInfoFile = "productinfo.xml";
        /// <summary>
        /// Overwritten on every send with the machine UUID read through WMI; it is empty if that
        /// query fails.
        /// </summary>
        private static string DeviceUUID = "";
        /// <summary>
        /// Sent as the mID header; no shown code changes it, and the same holds for Log_Flag.
        /// </summary>
        private static int Mission_ID = 2;
        private static int Log_Flag = 0;
        /// <summary>
        /// Replaced on every send by the persisted counter, so the initial 1 is never sent.
        /// </summary>
        private static int index_Operation = 1;
        /// <summary>
        /// Stays 1 unless a public check is given a non-empty session id.
        /// </summary>
        private static int Session_ID = 1;
        private static string Client_version = "";
        /// <summary>
        /// Guards the read-increment-write of the registry counter against other threads in this
        /// process only.
        /// </summary>
        private static object privateObjectLock = new object();
        #endregion

        #region private method

        private static string GetDllVersion()
        {
            string dllpathname = Application.StartupPath + "\\" + DllName;
            // Returns null when the assembly is absent, so the request then carries an empty
            // manifestversion element.
            if(File.Exists(dllpathname))
            {
                 FileVersionInfo info = FileVersionInfo.GetVersionInfo(dllpathname);
                 return info.FileVersion;
            }
            return null;
        }

        private static string GetCurrentVersion()
        {
            // "0" is returned when the file is missing or doesn't hold exactly one manifestversion
            // element; a malformed file makes Load throw to the caller.
            string strReturn = "0";
            //get manifest version
            string productinfopathname = Application.StartupPath + "\\" + ProductInfoFile;
            if (File.Exists(productinfopathname))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(productinfopathname);
                XmlElement ConfigEle = doc.DocumentElement;
                XmlNodeList list = ConfigEle.GetElementsByTagName("manifestversion");
                if( list.Count==1 )
                {
                    XmlNode n = list.Item(0);                   
                    strReturn = n.InnerText;
                }
            }

            return strReturn;
        }
        /// <summary>
        /// Plain POST with an ASCII-encoded body that returns null on any failure, unlike
        /// SendRequestWithHead, which returns an empty string.
        /// </summary>
        private static string SendRequest(string url, string xml)
        {
            try
            {
                HttpWebRequest myReq = (HttpWebRequest)HttpWebRequest.Create(url);
                myReq.Method = "POST";
                byte[] data = Encoding.ASCII.GetBytes(xml);
                myReq.ContentType = "text/xml";
                myReq.ContentLength = data.Length;
                Stream newStream = myReq.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();
                HttpWebResponse rep = (HttpWebResponse)myReq.GetResponse();
                Stream receiveStream = rep.GetResponseStream();
                StreamReader sr = new StreamReader(receiveStream, Encoding.Default);
                string reply = sr.ReadToEnd();
                receiveStream.Close();
                sr.Close();
                return reply;
            }
            catch
            {
                return null;
            }

        }

        private static string SendRequestWithHead(string url, string request)
        {
            // Header values are re-read here, so every request bumps the persisted operation
            // counter, even if the send later fails.
            DeviceUUID = GetDeviceUUID();
            index_Operation = GetIndexOperation();
            Client_version = GetClientVersion();
            HttpWebRequest myReq = (HttpWebRequest)HttpWebRequest.Create(url);
            myReq.Method = "POST";
            ///set some http header 
            /// device id
            myReq.Headers.Add("devID", DeviceUUID);
            //mission id 
            myReq.Headers.Add("mID", Mission_ID.ToString());
            //log flag 
            myReq.Headers.Add("logF", Log_Flag.ToString());
            ///session id 
            myReq.Headers.Add("sID", Session_ID.ToString());
            ///increse operation index
            myReq.Headers.Add("idxO", index_Operation.ToString());
            ///client version
            myReq.Headers.Add("maniVer", Client_version);
            //Set the time out to 20 seconds 
            myReq.Timeout = 20000;
            // The body is UTF-8 to match the declaration in the request XML, while the reply is
            // decoded with the system default encoding.
            byte[] data = Encoding.UTF8.GetBytes(request);
            myReq.ContentType = "text/xml";
            myReq.ContentLength = data.Length;
            ///send the request 
            try
            {
                Stream newStream = myReq.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();
                HttpWebResponse rep = (HttpWebResponse)myReq.GetResponse();
                Stream receiveStream = rep.GetResponseStream();
                StreamReader sr = new StreamReader(receiveStream, Encoding.Default);
                string reply = sr.ReadToEnd();
                receiveStream.Close();
                sr.Close();
                return reply;
            }
            catch
            {
                //retry one more times  
                try
                {
                    // Second attempt after any failure of the first one; if it also fails, the
                    // empty result makes the caller's LoadXml throw, so the check reports no
                    // update.
                    Stream newStream = myReq.GetRequestStream();
                    newStream.Write(data, 0, data.Length);
                    newStream.Close();
                    HttpWebResponse rep = (HttpWebResponse)myReq.GetResponse();
                    Stream receiveStream = rep.GetResponseStream();
                    StreamReader sr = new StreamReader(receiveStream, Encoding.Default);
                    string reply = sr.ReadToEnd();
                    receiveStream.Close();
                    sr.Close();
                    return reply;
                }
                catch
                {
                    return "";
                }
            }
        }


        /// <summary>
        /// get device uuid
        /// </summary>
        /// <returns></returns>
        public static string GetDeviceUUID()
        {
            string uuid = "";
            /// get device uuid 
            try
            {
                ManagementObjectSearcher mo = new ManagementObjectSearcher("root\\CIMV2",
                    "SELECT * FROM Win32_ComputerSystemProduct");
                // If WMI returns several rows, the UUID from the last row wins; only
                // ManagementException is caught, so other errors reach the caller.
                foreach (ManagementObject mInfo in mo.Get())
                {
                    uuid = mInfo["UUID"].ToString();
                }
            }
            catch (System.Management.ManagementException)
            {
                uuid = "";
            }
            return uuid;
        }


        /// <summary>
        /// get index operation 
        /// </summary>
        /// <returns></returns>
        private static int GetIndexOperation()
        {

            lock (privateObjectLock)//multithread safe
            {
                // Starts at 1 when the key or value is missing; for example, a stored "5" gives 6,
                // which is written back and returned.
                int index = 1;
                RegistryKey rkHostZone = Registry.CurrentUser.OpenSubKey("software\\briveria\\vibe",false);
                /// fetch index operation 
                if (rkHostZone != null)
                {
                    object objHostZone = rkHostZone.GetValue("idxO");
                    if (objHostZone != null)
                    {
                        index = Convert.ToInt32(objHostZone);
                        index += 1;
                    }
                    rkHostZone.Close();
                }
                // The write goes through SetKeyValue, which opens the key for writing and reports
                // false instead of throwing when that fails.
                SetKeyValue("software\\briveria\\vibe", "idxO", index.ToString());
                return index;
            }

        }

        private static string GetClientVersion()
        {
            string str = "0";
            //get manifest version
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Application.StartupPath + "\\FenvaNia2.0.exe");
                str = info.FileVersion;
            }
            catch
            {
                str = "0";
            }

            return str;
        }

        private static bool SetKeyValue(string strItem, string strkey, string strValue)
        {
            try
            {
                // OpenSubKey returns null for a missing key, and the resulting exception is
                // caught, so the key is never created here.
                RegistryKey rkitem = Registry.CurrentUser.OpenSubKey(strItem, true);
                rkitem.SetValue(strkey, strValue);
                rkitem.Close();
                return true;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// get liveupdate host from host ,configured in registry, else from the default server
        /// </summary>
        /// <returns></returns>
        private static string GetHost()
        {
            string strHost = string.Empty;
            ///first read region from registry
            ///frist check for host adress
            RegistryKey rkHostZone = Registry.CurrentUser.OpenSubKey("software\\briveria\\vibe",false);
            if (rkHostZone != null)
            {
                // liveupdatehost takes precedence over host; when neither value exists, or the
                // stored value is an empty string, the server lookup is used.
                object objHostZone = rkHostZone.GetValue("liveupdatehost");
                if (objHostZone != null)
                {
                    strHost = objHostZone.ToString();
                }
                else
                {
                    objHostZone = rkHostZone.GetValue("host");
                    if (objHostZone != null)
                    {
                        strHost = objHostZone.ToString();
                    }
                }
                rkHostZone.Close();
            }
            if (strHost == string.Empty)
            {
                strHost = GetHostFromServer();
            }
            return strHost;
        }

        private static string GetHostFromServer()
        {
            ///default first 
            string RetVal = "http://s01.update-server.example";
            /// uing default server 
            WebRequest myRequest = WebRequest.Create("http://s01.update-server.example/client/IPInfo/");
            try
            {
                WebResponse myResponse = myRequest.GetResponse();
                Stream ReceiveStream = myResponse.GetResponseStream();
                XmlTextReader xmlReader = new XmlTextReader(ReceiveStream);
                // With no resolver, the reader doesn't fetch external entities or DTDs named in
                // the reply.
                xmlReader.XmlResolver = null;
                while (xmlReader.Read())
                {
                    XmlNodeType nType = xmlReader.NodeType;
                    // If the reply has several serverurl elements, the last one wins; the text
                    // node after the start tag becomes the host.
                    if (nType == XmlNodeType.Element && string.Compare(xmlReader.Name, "serverurl") == 0)
                    {
                        xmlReader.Read();
                        RetVal = xmlReader.Value;
                    }
                }
                myResponse.Close();
                return RetVal;
            }
            catch
            {
                // Any network or parse failure keeps the built-in default host.
                return RetVal;
            }
        }

        #endregion
        /// <summary>
        /// check whether the updater itself needs an update
        /// </summary>
        /// <returns></returns>
        public static string CheckForLiveUpdate(string username,string sessionid)
        {
            if (!sessionid.Equals(string.Empty))
            {
                // Convert.ToInt32 runs outside any try, so a non-numeric session id throws
                // FormatException to the caller.
                Session_ID = Convert.ToInt32(sessionid);
            }
            string strReturn = string.Empty;
            ///get productinfo version 
            string strCurrentVersion = GetDllVersion() ;
            ///get host 
            string strHost = GetHost();
            
            string strUrl = strHost + "/client/liveupdate/";
           
            //add encrypt 
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // The unsigned value modulo 999999999 always fits in an int, with a range of 0 to
            // 999999998; for example, 4294967295 gives 294967299.
            int encryptvalue = (int)(BitConverter.ToUInt32(randomBytes, 0) % 999999999);
            // Runs the Encrypt method from the updater assembly in a throwaway AppDomain, with the
            // number passed as the Encryption constructor argument.
            string encrptstring = DllMethod.InvokeMethod(DllName, new object[] { encryptvalue }, "AutomaticUpdate.Encryption", "Encrypt", null).ToString();
            ///form request xml 
            string strRequest = "";
            strRequest += "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            strRequest += "<manifestrequest>";
            strRequest += "<encryptnum>" + encrptstring + "</encryptnum>";
            strRequest += "<productcode>update</productcode>";
            strRequest += "<manifestversion>" + strCurrentVersion + "</manifestversion>";
            strRequest += "</manifestrequest>";

            ///new function to encapsulate , add http header operation
            ///send http post request 
            string strResponse = SendRequestWithHead(strUrl, strRequest);
            ///analysis  manifest
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(strResponse);
                XmlElement ConfigEle = doc.DocumentElement;
                //get deencrptnum compare with the sended one 
                XmlNodeList list = ConfigEle.GetElementsByTagName("deencryptnum");
                // A missing or repeated deencryptnum, or one whose text doesn't equal the decimal
                // form of encryptvalue, rejects the reply.
                if (list.Count == 1)
                {
                    XmlNode n = list.Item(0);
                    string deencrptnum = n.InnerText;
                    if (!deencrptnum.Equals(encryptvalue.ToString()))
                    {
                        return strReturn;
                    }
                }
                else
                {
                    return strReturn;
                }
                XmlNodeList updatelist = ConfigEle.GetElementsByTagName("updaterequired");
                // When updaterequired is absent or repeated, strReturn is still empty here, so the
                // method ends with no update.
                if (updatelist.Count == 1)
                {
                    XmlNode n = updatelist.Item(0);
                    string updaterequired = n.InnerText;
                    if (updaterequired.Equals("1"))
                    {
                        // The whole response XML is handed back so that the caller can act on the
                        // manifest.
                        strReturn = strResponse;
                    }
                    else
                    {
                        return strReturn;
                    }
                }




            }
            catch
            {
                // An empty or malformed reply makes LoadXml throw, which is treated as no update.
                return strReturn;
            }

            return strReturn;
        }
        /// <summary>
        /// check whether the client needs an update
        /// </summary>
        /// <param name="username"></param>
        /// <param name="region"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static string CheckForVibe(string username, string region,string sessionid)
        {
            ///set current session id 
            if (!sessionid.Equals(string.Empty))
            {
                Session_ID = Convert.ToInt32(sessionid);
            }
            string strReturn = string.Empty;
            ///add encrypt 
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            int encryptvalue = (int)(BitConverter.ToUInt32(randomBytes, 0) % 999999999);
            string encrptstring = DllMethod.InvokeMethod(DllName, new object[] { encryptvalue }, "AutomaticUpdate.Encryption", "Encrypt", null).ToString();
            ///get productinfo version 
            string strCurrentVersion = GetCurrentVersion();
            ///get host 
            string strHost = GetHost();
            

            string strUrl = strHost  + "/client/liveupdate/";
            ///now the strRegion can set from outside and will be get from outside, not get any more in this place
            ///form request xml 
            string strRequest = "";
            strRequest += "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            strRequest += "<manifestrequest>";
            strRequest += "<encryptnum>" + encrptstring + "</encryptnum>";
            strRequest += "<productcode>vibe</productcode>";
            strRequest += "<manifestversion>" + strCurrentVersion + "</manifestversion>";
            // The region and username are escaped for XML, while the OS version string is inserted
            // as it is.
            strRequest += "<region>" + SecurityElement.Escape(region) + "</region>";
            strRequest += "<osversion>" + Environment.OSVersion.VersionString + "</osversion>";
            strRequest += "<username>" + SecurityElement.Escape(username) + "</username>";



            strRequest += "</manifestrequest>";
            ///new function to encapsulate , add http header operation
            ///send http post request 
            string strResponse = SendRequestWithHead(strUrl, strRequest);

            ///analysis  manifest
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(strResponse);
                XmlElement ConfigEle = doc.DocumentElement;
                //get encrptnum compare with the sended one 
                XmlNodeList list = ConfigEle.GetElementsByTagName("deencryptnum");
                if (list.Count == 1)
                {
                    XmlNode n = list.Item(0);
                    string deencrptnum = n.InnerText;
                    if (!deencrptnum.Equals(encryptvalue.ToString()))
                    {
                        return strReturn;
                    }
                }
                else
                {
                    return strReturn;
                }
                XmlNodeList updatelist = ConfigEle.GetElementsByTagName("updaterequired");
                // This check requires exactly one updaterequired element; otherwise it returns
                // empty right away.
                if (updatelist.Count == 1)
                {
                    XmlNode n = updatelist.Item(0);
                    string updaterequired = n.InnerText;
                    if (updaterequired.Equals("1"))
                    {
                        strReturn = strResponse;
                    }
                    else
                    {
                        return strReturn;
                    }
                }
                else
                {
                    return strReturn;
                }
               
            }
            catch
            {
                return strReturn;
            }

            return strReturn;
        }
    }

    
}
