using System;
using Microsoft.Win32; 
using System.Diagnostics;
using System.Windows.Forms;
namespace QuaneVia
{
    internal static class MainEntry
    {
        #region static string private variable 

        private static string UpdateName = "FenvaNiaLiveUpdate.exe";

        #endregion

        [STAThread]
        private static void  Main(string[] args)
        {
            string currentProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            //detect if already have the same process be start
            System.Diagnostics.Process[] currentRunningInstance =
                System.Diagnostics.Process.GetProcessesByName(currentProcessName);
            //just one instance
            if (currentRunningInstance.Length > 1)
            {
                return;
            }
            string selfedparam = "";
            string sessionid = "";

            if (args.Length > 1)
            {
                selfedparam = args[0];
                sessionid = args[1];
            }
            ////check for liveupdate at first.first detect  version1.1  get updator manifest   oldmanifest 
            string currentliveupdatemanifest = CheckUpdate.CheckForLiveUpdate("", sessionid);
            ///if need live update , com into this
            if (!(currentliveupdatemanifest.Equals(string.Empty)))
            {
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = System.Windows.Forms.Application.StartupPath + "\\" + UpdateName;               
                ///we find for updator update it self initial 
                if (!(selfedparam.Equals("")))
                {
                    start.Arguments = "selfupdate";                     
                }
                ///like  from 1.0 to 1.1 release updator not backward compatiable so detect  need adopt 
                //this time ,last version updator not full detech this  need  full detect 
                else
                {
                    start.Arguments = "selfupdateuninstallversion1";
                  
                }
                try
                {
                    Process p = Process.Start(start);
                    if (p != null)
                    {                        
                        p.Close();
                    }
                }
                catch
                {
                }
                ///we detect need do live update over we close this updator
                return;
            }
            ///we not detect need liveupdate , next detect component updator
            ///first to set default region is TW  detech update manifest
            string region = "TW";
            RegistryKey rkHostZone = Registry.CurrentUser.OpenSubKey("software\\briveria\\vibe",false);
            /// fetch region for vibe
            object objHostZone;
            if (rkHostZone != null)
            {
                objHostZone = rkHostZone.GetValue("region");
                if (objHostZone != null)
                {
                    region = objHostZone.ToString();
                }
                rkHostZone.Close();
            }
            ///check for vibe  dll first detect component vibe updator  get component vibe olddll manifest 
            string currentvibemanifest = CheckUpdate.CheckForVibe("", region, sessionid);
            if (!(currentvibemanifest.Equals(string.Empty)))
            {
                ///  first to download file need start dll
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = System.Windows.Forms.Application.StartupPath + "\\" + UpdateName;
                if (!(selfedparam.Equals("")))
                {
                    start.Arguments = "vibeupdate";
                }
                else
                {
                    start.Arguments = "vibeupdateuninstallversion1";
                }

                try
                {
                    Process p = Process.Start(start);
                    if (p != null)
                    {
                        p.Close();
                    }
                }
                catch
                {
                }
               
            }
            
        }       
    }   
}
