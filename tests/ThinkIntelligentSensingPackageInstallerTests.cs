/*
 * Runs the installer as the host does, taken from a MEF container over its assembly, against the
 * Service Control Manager stand-in. The tests share the package folder, the install folder and
 * the registry, so they stay in this one class, whose tests xunit runs one at a time, and each
 * removes what it made.
 */
using System;
using System.Collections;
using System.ComponentModel.Composition.Hosting;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Evritra.Vantage.Addin;
using Microsoft.Win32;
using Xunit;

namespace Evritra.Vantage.Installer.Tests
{
    public class ThinkIntelligentSensingPackageInstallerTests : IDisposable
    {
        const string SERVICES_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\";
        /// <summary>
        /// The trailing backslash lets the tests append file names directly; the assertions expect
        /// the installer to copy the package here.
        /// </summary>
        static readonly string INSTALL_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Evritra\SmartSense\";
        /// <summary>
        /// The package folder sits beside the installer's assembly, which is where Install is
        /// expected to read it.
        /// </summary>
        static readonly string PACKAGE_PATH = Path.GetDirectoryName(typeof(ThinkIntelligentSensingPackageInstaller).Assembly.Location) + @"\package\";

        readonly CompositionContainer container;
        readonly IAddinInstallation installation;

        public ThinkIntelligentSensingPackageInstallerTests()
        {
            container = new CompositionContainer(new AssemblyCatalog(typeof(ThinkIntelligentSensingPackageInstaller).Assembly));
            installation = container.GetExportedValue<IAddinInstallation>();
            // Install needs this folder to exist; Install_WithoutPackageFolder_Throws deletes it
            // to test the missing case.
            Directory.CreateDirectory(PACKAGE_PATH);
        }

        public void Dispose()
        {
            container.Dispose();
            foreach (string name in new[] { "SSSvc", "SmartSenseAddin", "SmartSense" })
            {
                // Passing false means a missing key is skipped rather than throwing, so one
                // cleanup suits every test.
                Registry.LocalMachine.DeleteSubKeyTree(SERVICES_REGISTRY_PATH + name, false);
            }
            foreach (string path in new[] { PACKAGE_PATH, INSTALL_PATH })
            {
                // Uninstall removes the install folder, and one test deletes the package folder,
                // so either may already be gone.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
        }

        [Fact]
        public void Install_ReplacesEarlierServicesAndFilesWithThePackage()
        {
            // Both earlier services are registered with ImagePath \Old\SSSvc.exe and started, so
            // the test shows that the installer stops, removes and re-registers them.
            Register("SSSvc");
            Register("SmartSenseAddin");
            Directory.CreateDirectory(INSTALL_PATH);
            // An older executable here checks that the package copy overwrites it.
            File.WriteAllText(INSTALL_PATH + "SSSvc.exe", "old service");
            File.WriteAllText(PACKAGE_PATH + "SSSvc.exe", "service");
            File.WriteAllText(PACKAGE_PATH + "SSSvc.exe.config", "settings");

            installation.Install("1.0");

            Assert.Equal("service", File.ReadAllText(INSTALL_PATH + "SSSvc.exe"));
            Assert.Equal("settings", File.ReadAllText(INSTALL_PATH + "SSSvc.exe.config"));
            // SSSvc is expected to be removed and not registered again; only SmartSenseAddin
            // returns.
            Assert.DoesNotContain("SSSvc", ServiceNames());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SERVICES_REGISTRY_PATH + "SmartSenseAddin"))
            {
                // Mono's InstallContext lowercases the path that it is handed.
                Assert.Equal(INSTALL_PATH + "SSSvc.exe", (string)key.GetValue("ImagePath"), ignoreCase: true);
                Assert.Equal("Smart Sense Service", key.GetValue("DisplayName"));
                Assert.Equal("LocalSystem", key.GetValue("ObjectName"));
                Assert.Equal((int)ServiceStartMode.Automatic, key.GetValue("Start"));
            }
            Assert.Equal(ServiceControllerStatus.Running, new ServiceController("SmartSenseAddin").Status);
        }

        [Fact]
        public void Install_WithoutServiceExecutable_CopiesFilesAndRegistersNothing()
        {
            File.WriteAllText(PACKAGE_PATH + "readme.txt", "notes");

            installation.Install("1.0");

            Assert.Equal("notes", File.ReadAllText(INSTALL_PATH + "readme.txt"));
            Assert.DoesNotContain("SmartSenseAddin", ServiceNames());
        }

        [Fact]
        public void Install_WithoutPackageFolder_Throws()
        {
            // A non-recursive delete is enough because the constructor leaves the folder empty.
            Directory.Delete(PACKAGE_PATH);

            Assert.Throws<DirectoryNotFoundException>(() => installation.Install("1.0"));
        }

        [Fact]
        public void Uninstall_RemovesServiceFolderAndRegistryKey()
        {
            File.WriteAllText(PACKAGE_PATH + "SSSvc.exe", "service");
            installation.Install("1.0");
            Assert.Contains("SmartSenseAddin", ServiceNames());
            // This bare key has no ServiceName value, so GetServices ignores it; only the direct
            // registry lookup below shows its removal.
            Registry.LocalMachine.CreateSubKey(SERVICES_REGISTRY_PATH + "SmartSense").Close();

            installation.Uninstall();

            Assert.DoesNotContain("SmartSenseAddin", ServiceNames());
            Assert.False(Directory.Exists(INSTALL_PATH));
            Assert.Null(Registry.LocalMachine.OpenSubKey(SERVICES_REGISTRY_PATH + "SmartSense"));
        }

        /// <summary>
        /// Registers and starts a service in the stand-in, as an earlier install would have left it.
        /// </summary>
        static void Register(string name)
        {
            using (ServiceInstaller installer = new ServiceInstaller())
            {
                installer.ServiceName = name;
                installer.DisplayName = name;
                installer.Context = new InstallContext(string.Empty, new[] { @"/assemblypath=\Old\SSSvc.exe" });
                installer.Parent = new ServiceProcessInstaller();
                installer.Install(new Hashtable());
            }
            new ServiceController(name).Start();
        }

        static string[] ServiceNames()
        {
            // Only keys that carry a ServiceName value count as services here.
            return ServiceController.GetServices().Select(sc => sc.ServiceName).ToArray();
        }
    }
}
