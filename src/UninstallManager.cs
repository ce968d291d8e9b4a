/*
 * Deletes storage folders recursively and logs each outcome. The folder is either the single path
 * the caller gives or the storage folder of each Storage_Project value, as MainStorage builds it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using Ixtelin.Emily.Common;
using Ixtelin.Storage;

namespace Ixtelin.UpdateManager
{
    /// <summary>
    /// Removes the projects' storage
    /// </summary>
    public class UninstallManager
    {
        /// <summary>
        /// Removes the folder at aPath or, when aPath is empty, the storage folder of every project
        /// </summary>
        public void Uninstall(string aPath)
        {
            // Any non-empty aPath is used alone. An empty or null one expands to one folder per
            // enum value; with only Synapse defined, that gives
            // <LocalApplicationData>/Ixtelin/Synapse.
            string[] folders = (string.IsNullOrEmpty(aPath) == false) ? new string[] { aPath } :
                Enum.GetValues(typeof(Storage_Project)).Cast<Storage_Project>().Select(p => MainStorage.Instance.StorageFolder(p)).ToArray();

            foreach (string folder in folders)
            {
                // A folder that is already gone is only logged, so a second uninstall does not
                // throw.
                if (Directory.Exists(folder) == true)
                {
                    // The recursive delete also takes the Updates folder and any installers still
                    // waiting in it.
                    Directory.Delete(folder, true);
                    _logger.Debug("{0}: Removed [{1}]", MethodBase.GetCurrentMethod().Name, folder);
                }
                else
                {
                    _logger.Debug("{0}: Nothing to remove at [{1}]", MethodBase.GetCurrentMethod().Name, folder);
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        // Class Variables
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
