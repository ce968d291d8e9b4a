using System;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Config;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// An ILogger over log4net
    /// </summary>
    public class Log4netLogger : ILogger
    {
        public Log4netLogger(Type aType)
        {
            _log = LogManager.GetLogger(aType);
        }

        /// <summary>
        /// Configures log4net from aConfigFile, in the program's own folder, to log to
        /// &lt;LocalApplicationData&gt;/Ixtelin/&lt;aName&gt;/&lt;aName&gt;.log
        /// </summary>
        public static void Configure(string aName, string aConfigFile)
        {
            Configure(aName, aConfigFile, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }

        /// <summary>
        /// Configures log4net from aConfigFile, in the program's own folder, to log to
        /// &lt;aFolder&gt;/Ixtelin/&lt;aName&gt;/&lt;aName&gt;.log
        /// </summary>
        public static void Configure(string aName, string aConfigFile, string aFolder)
        {
            GlobalContext.Properties["LogFile"] = Path.Combine(aFolder, "Ixtelin", aName, aName + ".log");
            string configPath = Path.Combine(Path.GetDirectoryName(Util.GetProcessExeName()), aConfigFile);
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo(configPath));
        }

        public void Debug(string aFormat, params object[] aArgs)
        {
            _log.DebugFormat(aFormat, aArgs);
        }

        //-------------------------------------------------------------------------------------------
        // Class Variables
        ILog _log;
    }
}
