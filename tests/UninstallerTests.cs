/*
 * Runs WelraTec.exe under Mono against prepared machine state and checks the cleanup it performs.
 * The test starts a process named Seldevo, made from a copy of /bin/sleep, and installs a
 * certificate. It also creates a cache folder and a per-user uninstall registry entry. It then
 * checks that the process ended, each certificate store lost one certificate, the cache is gone,
 * and the output shows the entry's uninstall command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Seldevo.Infrastructure;
using Xunit;

namespace Tests
{
    public class UninstallerTests
    {
        [Fact]
        public void Main_StopsTheConnectorRemovesItsCertificatesAndCacheAndRunsItsUninstaller()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.Copy("/bin/sleep", Path.Combine(folder, "Seldevo"));
            // The argument 60 keeps it alive long after the uninstaller finishes, so exiting
            // within one second below shows the uninstaller ended it.
            Process connector = Process.Start(Path.Combine(folder, "Seldevo"), "60");

            Certificate.SetupCertificate();
            // Counted after setup, so the uninstaller must bring each store down by one.
            int publishers = Machine.IssuedByTorvovelCa(StoreName.TrustedPublisher);
            int roots = Machine.IssuedByTorvovelCa(StoreName.Root);

            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
            Directory.CreateDirectory(Path.Combine(cache, "Data"));

            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\0123456789abcdef"))
            {
                entry.SetValue("DisplayName", "Seldevo - Torvovel HICAPS connector");
                entry.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain Seldevo.application, Culture=neutral");
            }

            Process uninstaller = Machine.StartMono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelraTec.exe"));
            // Reads all redirected output before waiting, so a full output pipe cannot block the
            // uninstaller from exiting.
            string output = uninstaller.StandardOutput.ReadToEnd();
            uninstaller.WaitForExit();

            Assert.True(connector.WaitForExit(1000));
            Assert.Equal(publishers - 1, Machine.IssuedByTorvovelCa(StoreName.TrustedPublisher));
            Assert.Equal(roots - 1, Machine.IssuedByTorvovelCa(StoreName.Root));
            Assert.False(Directory.Exists(cache));
            Assert.Contains("rundll32.exe dfshim.dll,ShArpMaintain Seldevo.application, Culture=neutral", output);
        }
    }
}
