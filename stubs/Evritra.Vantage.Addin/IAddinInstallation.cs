/*
 * Stands in for the contract of the host application that loads the add-in, which can't be had
 * here; it holds just the two members that the installer implements.
 */
namespace Evritra.Vantage.Addin
{
    /// <summary>
    /// What the host finds through the MEF export and calls to install and uninstall an add-in.
    /// </summary>
    public interface IAddinInstallation
    {
        void Install(string previousVersion);

        void Uninstall();
    }
}
