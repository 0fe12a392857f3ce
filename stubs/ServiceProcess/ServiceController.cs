// Stand-in for the Windows service manager behind System.ServiceProcess.ServiceController, which Mono does not
// implement on Linux: only the members that the monitor's ServiceHandler calls. The services and the programs they
// run come from services.xml beside the program. A service is Running while a process of its program is alive;
// Start runs the program under Mono and Stop ends its processes. A service that services.xml does not name is not
// installed: its Status, Start and Stop throw, as Windows' do.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private static readonly XElement Services = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services.xml"));

        private readonly string m_program;

        public ServiceController(string name)
        {
            ServiceName = name;
            string program = (string)Services.Elements("service").FirstOrDefault(s => (string)s.Attribute("name") == name)?.Attribute("program");
            for (string folder = AppDomain.CurrentDomain.BaseDirectory; program != null && folder != null && m_program == null; folder = Path.GetDirectoryName(folder.TrimEnd('/')))
            {
                if (File.Exists(Path.Combine(folder, program)))
                    m_program = Path.Combine(folder, program);
            }
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status => Processes().Any() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public static ServiceController[] GetServices()
        {
            return Services.Elements("service").Select(s => new ServiceController((string)s.Attribute("name"))).ToArray();
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            Process.Start(new ProcessStartInfo("mono", "\"" + Program + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(m_program) });
        }

        public void Stop()
        {
            foreach (int process in Processes())
                Process.GetProcessById(process).Kill();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(250);
        }

        private string Program => m_program ?? throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");

        /// <summary>
        /// The ids of the processes that run a program of this service's file name, read from /proc.
        /// </summary>
        private int[] Processes()
        {
            string fileName = Path.GetFileName(Program);
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(id => id.All(char.IsDigit)).Where(id =>
            {
                try
                {
                    return File.ReadAllText("/proc/" + id + "/cmdline").Split('\0').Any(argument => Path.GetFileName(argument) == fileName);
                }
                catch (IOException)
                {
                    return false;
                }
            }).Select(int.Parse).ToArray();
        }
    }
}
