using System.Reflection;

namespace Ixtelin.Emily.Common
{
    public static class Util
    {
        /// <summary>
        /// The path of the program's own exe (not the runtime's, as the process's main module may be)
        /// </summary>
        public static string GetProcessExeName()
        {
            return Assembly.GetEntryAssembly().Location;
        }
    }
}
