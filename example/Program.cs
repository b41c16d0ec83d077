/*
 * Does the host's part and no more: composes a MEF container over the add-in's assembly, which
 * the build copies beside this program, takes its IAddinInstallation export and calls it as the
 * arguments say. The service files to install go into the package folder beside this program.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using Evritra.Vantage.Addin;

namespace Evritra.Vantage.Example
{
    static class Program
    {
        const string ADDIN_ASSEMBLY = "ThinkIntelligentSensingPackageInstaller.dll";

        static int Main(string[] args)
        {
            string addinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADDIN_ASSEMBLY);
            using (CompositionContainer container = new CompositionContainer(new AssemblyCatalog(addinPath)))
            {
                IAddinInstallation installation = container.GetExportedValue<IAddinInstallation>();
                if (args.Length == 2 && args[0] == "install")
                {
                    installation.Install(args[1]);
                }
                else if (args.Length == 1 && args[0] == "uninstall")
                {
                    installation.Uninstall();
                }
                else
                {
                    Console.Error.WriteLine("usage: Example.exe install <previousVersion> | uninstall");
                    return 1;
                }
            }
            return 0;
        }
    }
}
