/*
 * Replaces a Windows service with the copy bundled beside this assembly, and later removes it
 * again, for a host that finds the class through its MEF export. Install first stops and
 * unregisters any service under the old or current name, then copies every file from the package
 * folder into Program Files (x86) and registers and starts the current name against the copied
 * executable. Uninstall stops and unregisters the current name, deletes the whole install folder
 * and removes a subkey under HKLM. Both methods reuse one ServiceInstaller for every step, and the
 * finally block always disposes it and closes any controller that was opened.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Evritra.Vantage.Addin;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Evritra.Vantage.Installer
{
    /// Install ThinkIntelligentSensing
    [Export(typeof(IAddinInstallation))]
    public class ThinkIntelligentSensingPackageInstaller : IAddinInstallation
    {
        /// <summary>
        /// Name of the older service, which Install only removes and never registers again.
        /// </summary>
        const string SERVICE_NAME_SMART_SENSE = "SSSvc";
        /// <summary>
        /// Name under which Install registers the copied SSSvc.exe and which Uninstall removes, so
        /// the two names point to the same executable.
        /// </summary>
        const string SERVICE_NAME_ADDIN_SMART_SENSE = "SmartSenseAddin";
        const string DISPLAY_NAME_SMART_SENSE = "Smart Sense Service";
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; Uninstall deletes this key together with all its
        /// subkeys.
        /// </summary>
        const string LISS_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense";
        /// <summary>
        /// How long Install waits for the started service to report that it is running.
        /// </summary>
        const int SERVICE_START_TIMEOUT_SECONDS = 30;

        /// <summary>
        /// Installs encapsulated files and registers
        /// and starts the Smart Sense Service.
        /// </summary>
        public void Install(string previousVersion)
        {
            ServiceController controller = null;
            // This single instance serves both removal loops and the final registration, so
            // Context and ServiceName are set again before each use.
            ServiceInstaller installer = new ServiceInstaller();
            try
            {
                // The snapshot is taken once, and both loops below search the same array.
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController sc in services)
                {
                    if (sc.ServiceName == SERVICE_NAME_SMART_SENSE)
                    {
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.Stop();
                            // Waits with no timeout, because the service must be stopped before it
                            // is unregistered.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                        installer.Context = new InstallContext();
                        installer.ServiceName = SERVICE_NAME_SMART_SENSE;
                        installer.Uninstall(null);
                        // Only the first service with this name is handled.
                        break;
                    }
                }

                // The second pass removes an earlier install under the current name, so
                // registering that name again below does not clash with it.
                foreach (ServiceController sc in services)
                {
                    if (sc.ServiceName == SERVICE_NAME_ADDIN_SMART_SENSE)
                    {
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                        installer.Context = new InstallContext();
                        installer.ServiceName = SERVICE_NAME_ADDIN_SMART_SENSE;
                        installer.Uninstall(null);
                        break;
                    }
                }

                // service files copying
                string smartSensePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Evritra\SmartSense\";
                if (!Directory.Exists(smartSensePath))
                {
                    Directory.CreateDirectory(smartSensePath);
                }

                // The source is the package subfolder next to this assembly; GetFiles is not
                // recursive, so files in nested folders are not copied.
                foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\package\"))
                {
                    // Overwrite is true, so a reinstall replaces files left behind by the earlier
                    // install.
                    File.Copy(f, smartSensePath + Path.GetFileName(f), true);
                }


                // Registration depends on the copied file, so a package without SSSvc.exe leaves
                // files copied but no service registered.
                if (File.Exists(smartSensePath + @"SSSvc.exe"))
                {
                    // The assemblypath parameter gives the installer the executable path it
                    // records for the service, for example the Program Files (x86) SmartSense
                    // folder followed by SSSvc.exe.
                    string[] cmdline = { "/assemblypath=" + smartSensePath + @"SSSvc.exe" };
                    InstallContext context = new InstallContext(string.Empty, cmdline);
                    ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
                    processInstaller.Account = ServiceAccount.LocalSystem;
                    installer.ServiceName = SERVICE_NAME_ADDIN_SMART_SENSE;
                    installer.DisplayName = DISPLAY_NAME_SMART_SENSE;
                    installer.StartType = ServiceStartMode.Automatic;
                    installer.Context = context;
                    // The parent ServiceProcessInstaller supplies the LocalSystem account that the
                    // service runs under.
                    installer.Parent = processInstaller;
                    IDictionary stateSaver = new ListDictionary();
                    installer.Install(stateSaver);
                    // service registration is complete, start the Smart Sense Service
                    controller = new ServiceController(SERVICE_NAME_ADDIN_SMART_SENSE);
                    controller.Start();
                    // Blocks until the service reports that it is running, or throws once the
                    // timeout has passed.
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(SERVICE_START_TIMEOUT_SECONDS));
                }
            }
            finally
            {
                // Null unless registration reached the start step, because controller is assigned
                // only there.
                if (controller != null)
                {
                    controller.Close();
                }
                if (installer != null)
                {
                    installer.Dispose();
                }
            }
        }

        /// <summary>
        /// Unregisters the Smart Sense Service and deletes
        /// its files and registry entries.
        /// </summary>
        public void Uninstall()
        {
            ServiceController controller = null;
            ServiceInstaller installer = new ServiceInstaller();
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController sc in services)
                {
                    if (sc.ServiceName == SERVICE_NAME_ADDIN_SMART_SENSE)
                    {
                        // A new controller is opened rather than reusing sc, and it is kept in the
                        // controller variable so that finally can close it.
                        controller = new ServiceController(SERVICE_NAME_ADDIN_SMART_SENSE);
                        if (controller.Status == ServiceControllerStatus.Running)
                        {
                            controller.Stop();
                            controller.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                        installer.Context = new InstallContext();
                        installer.ServiceName = SERVICE_NAME_ADDIN_SMART_SENSE;
                        installer.Uninstall(null);
                        break;
                    }
                }
                // delete the service files
                string smartSensePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Evritra\SmartSense\";
                if (Directory.Exists(smartSensePath))
                {
                    // A recursive delete, which removes every copied file and any subfolders.
                    Directory.Delete(smartSensePath, true);
                }
                // delete the service entry in the registry
                Registry.LocalMachine.DeleteSubKeyTree(LISS_REGISTRY_PATH, false);

            }
            finally
            {
                if (controller != null)
                {
                    controller.Close();
                }
                if (installer != null)
                {
                    installer.Dispose();
                }
            }
        }
    }
}
