/*
 * Stands in for the Windows Service Control Manager, which can't be had off Windows, with just the
 * members that the installer calls. A service is kept where Windows keeps it, under the key
 * HKLM\SYSTEM\CurrentControlSet\Services\<name>, so registrations and status outlive the process.
 * It runs no executable: Start and Stop only set the status.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public enum ServiceStartMode
    {
        Automatic = 2
    }

    public enum ServiceAccount
    {
        LocalSystem = 3
    }

    /// <summary>
    /// A registered service, found by its name.
    /// </summary>
    public class ServiceController
    {
        internal const string SERVICES_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\";
        /// <summary>
        /// Mono's registry lowercases the names of keys, so a service's key keeps its name, as
        /// registered, in this value too; only a registered service has it.
        /// </summary>
        internal const string SERVICE_NAME = "ServiceName";
        const string STATUS = "Status";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    return (ServiceControllerStatus)key.GetValue(STATUS, ServiceControllerStatus.Stopped);
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.CreateSubKey(SERVICES_REGISTRY_PATH))
            {
                return services.GetSubKeyNames()
                    .Select(key =>
                    {
                        using (RegistryKey service = services.OpenSubKey(key))
                        {
                            return service.GetValue(SERVICE_NAME) as string;
                        }
                    })
                    .Where(name => name != null)
                    .Select(name => new ServiceController(name))
                    .ToArray();
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (waited.Elapsed > timeout)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + " in time.");
                }
                Thread.Sleep(100);
            }
        }

        public void Close()
        {
            // Each call opens and closes its own key, so nothing stays open between them.
        }

        void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = OpenService(true))
            {
                key.SetValue(STATUS, (int)status);
            }
        }

        RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SERVICES_REGISTRY_PATH + ServiceName, writable);
            if (key == null || key.GetValue(SERVICE_NAME) == null)
            {
                key?.Close();
                throw new InvalidOperationException("Service " + ServiceName + " was not found.");
            }
            return key;
        }
    }

    /// <summary>
    /// Registers the service named ServiceName against the executable that the install context's
    /// assemblypath parameter gives, under the account of the parent ServiceProcessInstaller, and
    /// unregisters it again.
    /// </summary>
    public class ServiceInstaller : ComponentInstaller
    {
        public string ServiceName { get; set; }

        public string DisplayName { get; set; }

        public ServiceStartMode StartType { get; set; }

        public override void CopyFromComponent(IComponent component)
        {
        }

        public override void Install(IDictionary stateSaver)
        {
            if (ServiceController.GetServices().Any(sc => sc.ServiceName == ServiceName))
            {
                throw new InvalidOperationException("Service " + ServiceName + " already exists.");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceController.SERVICES_REGISTRY_PATH + ServiceName))
            {
                key.SetValue(ServiceController.SERVICE_NAME, ServiceName);
                // Mono's InstallContext keeps the leading '/' of a parameter's name, and lowercases
                // its value.
                key.SetValue("ImagePath", Context.Parameters["assemblypath"] ?? Context.Parameters["/assemblypath"]);
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("Start", (int)StartType);
                key.SetValue("ObjectName", ((ServiceProcessInstaller)Parent).Account.ToString());
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceController.SERVICES_REGISTRY_PATH + ServiceName);
        }
    }

    /// <summary>
    /// Gives its child ServiceInstaller the account that the service runs under.
    /// </summary>
    public class ServiceProcessInstaller : ComponentInstaller
    {
        public ServiceAccount Account { get; set; }

        public override void CopyFromComponent(IComponent component)
        {
        }
    }
}
