/*
 * Removes an installed application and its traces from the machine. Main runs five independent
 * steps in a fixed order with one-second pauses: end the running process, remove matching
 * certificates from the machine TrustedPublisher and Root stores, delete the per-user application
 * cache, start the uninstall command recorded in the current user's registry, and delete the
 * pinned taskbar shortcut in every profile. The steps share no state, and each finds its target by
 * a fixed name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace WelraTec
{
    class Program
    {
        [System.Obsolete]
        static void Main(string[] args)
        {
            ProcessAnnihilator();
            System.Threading.Thread.Sleep(1000);
            CertificateEraser();
            System.Threading.Thread.Sleep(1000);
            WorkFolderEraser();
            System.Threading.Thread.Sleep(1000);
            ProgramEraser();
            System.Threading.Thread.Sleep(1000);
            TaskBarIconEraser();
        }

        private static void ProcessAnnihilator()
        {
            try
            {
                // The name is given without the .exe extension; if nothing matches, the array is
                // empty and the loop does nothing.
                Process[] processes = Process.GetProcessesByName("Seldevo");
                // Every matching process is killed; a kill that fails is swallowed by the empty catch.
                foreach(Process process in processes)
                    process.Kill();
            }
            catch(Exception ex)
            {}
        }

        private static void TaskBarIconEraser()
        {
            // Every folder under C:\Users\ is treated as a profile; for folders without the
            // shortcut path, the delete fails into the empty catch or finds nothing.
            string[] directories = Directory.GetDirectories(@"C:\Users\");
            foreach(string directory in directories)
            {
                try
                {
                    File.Delete($@"{directory}\AppData\Roaming\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\Seldevo - Torvovel HICAPS connector.appref-ms");
                }
                catch(Exception ex)
                {}
            }
        }

        private static void WorkFolderEraser()
        {
            // Apps\2.0 under local application data is the ClickOnce store of the user running
            // this program, and the recursive delete clears all of it.
            string pathToWork = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Apps\2.0";
            if (Directory.Exists(pathToWork))
            {
                // A file that another app keeps open stops the delete, but not the later steps.
                try
                {
                    Directory.Delete(pathToWork, true);
                }
                catch(IOException ex)
                {}
            }
        }
        /// <summary>
        /// GetIssuerName is obsolete, and marking this method and Main obsolete keeps the compiler
        /// from warning about its use.
        /// </summary>
        [System.Obsolete]
        private static void CertificateEraser()
        {
            // Both stores are machine-level, so opening them for writing needs administrator
            // rights, and a failure here ends the program.
            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
            X509Store store2 = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store2.Open(OpenFlags.ReadWrite);
            X509Certificate2Collection certificates = store.Certificates;
            foreach(var item in certificates)
            {
                // The full issuer text must match exactly, and the break means at most one
                // certificate per store is removed.
                if (item.GetIssuerName().Equals("CN=Torvovel CA"))
                {
                    store.Remove(item);
                    break;
                }
            }
            certificates = store2.Certificates;
            foreach(var item in certificates)
            {
                if (item.GetIssuerName().Equals("CN=Torvovel CA"))
                {
                    store2.Remove(item);
                    break;
                }
            }
        }
        private static void ProgramEraser()
        {
            string name = "Seldevo - Torvovel HICAPS connector";
            RegistryKey uninstallKey = (Environment.Is64BitOperatingSystem) ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64) : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            // If the Uninstall key is missing, OpenSubKey returns null and the ?? fallback gives
            // an empty list, so no uninstall runs.
            uninstallKey = uninstallKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            string[] subkeyNames = uninstallKey?.GetSubKeyNames() ?? new string[0];
            if(subkeyNames.Length !=0)
            {
                foreach(var subkey in subkeyNames)
                {
                    RegistryKey uninstallEntry = (Environment.Is64BitOperatingSystem) ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64) : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                    uninstallEntry = uninstallEntry.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{subkey}");

                    // Entries without a DisplayName are skipped.
                    object DisName = uninstallEntry.GetValue("DisplayName");
                    if(DisName != null)
                    {
                        if(DisName.ToString() == name)
                        {
                            DisName = uninstallEntry.GetValue("UninstallString");
                            // The leading rundll32 name is stripped so the rest becomes its
                            // arguments; for example, "rundll32.exe a.dll,Entry b" becomes
                            // "a.dll,Entry b".
                            DisName = DisName.ToString().Replace("rundll32.exe ", "");
                            Process p = new Process();
                            p.StartInfo.FileName = "rundll32.exe";
                            p.StartInfo.Arguments = DisName.ToString();
                            // Start does not wait for the uninstaller, and only the first entry
                            // with the matching name is used.
                            p.Start();
                            break;
                        }
                    }
                }
            }
        }
    }
}
