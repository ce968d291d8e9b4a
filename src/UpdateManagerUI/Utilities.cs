using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Security.Principal;

namespace Ixtelin.UpdateManagerUI
{
    public static class Utilities
    {
        /// <summary>
        /// The named pipe between the update manager and its admin sub-process
        /// </summary>
        public static string RUMNamedPipeName { get; set; }

        public static bool IsAnAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Start info for a process; an elevated one is started through the shell with the verb "runas"
        /// </summary>
        public static ProcessStartInfo MakeProcessStartInfo(string aFileName, string aArguments, string aWorkingDirectory, bool aRunElevated)
        {
            ProcessStartInfo psi = new ProcessStartInfo(aFileName, aArguments);
            psi.WorkingDirectory = aWorkingDirectory;
            psi.UseShellExecute = aRunElevated;
            if (aRunElevated == true)
            {
                psi.Verb = "runas";
            }
            return psi;
        }

        /// <summary>
        /// The icon of the exe that holds this assembly
        /// </summary>
        public static Icon GetAssemblyIcon()
        {
            return Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        }
    }
}
