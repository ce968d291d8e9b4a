/*
 * Starts the updater executable in one of three roles chosen from the command line: uninstaller,
 * normal update manager with a window, or an elevated helper that runs programs on request. Main
 * resets the static option fields, parses the arguments into them, then calls one launcher. Each
 * launcher configures logging first, because the single-instance check and every later step write
 * to the shared static logger. The normal role stores a freshly made pipe name in a shared
 * setting. The helper instead takes its pipe name from the -admin argument, connects to that pipe
 * as a client, and for each request starts the program, waits for it and writes the request back
 * with its exit code.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.UpdateManager.Properties;
using Ixtelin.UpdateManagerUI;

namespace Ixtelin.UpdateManager
{
    /// <summary>
    /// Launches the update manager or the uninstall manager
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Entry point
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Exceptions from parsing, such as a bad or missing -project value, land here and are
            // only written to the console, so the process ends with no window.
            try
            {
                // Must run before parsing, since parsing only sets the options it sees and leaves
                // every other one at these defaults.
                Initialize();
                ProcessCommandLineArguments();

                // Uninstall mode wins over every other option and needs no project type; for
                // example '-project X -uninstall' with a valid X still uninstalls.
                if ( optionDoUninstall == true)
                {
                    // Launch with uninstall manager
                    LaunchUninstallManager();
                }
                else
                {
                    // The update manager needs the project for its log configuration and storage,
                    // so a run with no -project argument stops here.
                    if (optionGotProjectType == false)
                    {
                        throw new Exception( "Missing project name");
                    }

                    // Launch with update manager.
                    LaunchUpdateManager();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to launch" + ex);
            }
        }

        /// <summary>
        /// Set initial options. These are all command line tunable
        /// </summary>
        static void Initialize()
        {
            optionDoUninstall = false;
            optionUninstallPath = "";
            optionAdminNamedPipe = "";
            // The zero value of the enum; it is only read in update mode, which requires -project
            // to have replaced it.
            optionProjectType = (Storage_Project)0;
            optionGotProjectType = false;
            optionCheckMutex = false;
            runningAsAdminSubProcess = false;

            // Created later by whichever launcher runs, once its log configuration is loaded.
            _logger = null;
        }

        /// <summary>
        /// Set options based on on command line arguments
        /// </summary>
        static void ProcessCommandLineArguments()
        {
            // Index 0 of GetCommandLineArgs is the executable's own path, so parsing starts at 1;
            // options that take a value advance i past it inside the switch.
            for (int i = 1; i < Environment.GetCommandLineArgs().Length; i++)
            {
                switch (Environment.GetCommandLineArgs()[i])
                {
                    // The next argument is taken as the path whatever it is, so '-uninstall
                    // -check-mutex' stores '-check-mutex' as the path and skips that flag; a
                    // trailing -uninstall with nothing after it still turns uninstall mode on.
                    case "-uninstall":
                        i++;
                        if (i < Environment.GetCommandLineArgs().Length)
                        {
                            optionUninstallPath = Environment.GetCommandLineArgs()[i];
                        }
                        optionDoUninstall = true;
                        break;

                    // The helper role is only set when a value follows; a bare trailing -admin
                    // leaves the process in the normal role.
                    case "-admin":
                        i++;
                        if (i < Environment.GetCommandLineArgs().Length)
                        {
                            optionAdminNamedPipe = Environment.GetCommandLineArgs()[i];
                            runningAsAdminSubProcess = true;
                        }
                        break;

                    // Enum.TryParse is case-sensitive here and also accepts numeric strings; an
                    // unknown name or a missing value throws, which Main catches and prints.
                    case "-project":
                        optionGotProjectType = true;
                        i++;
                        if (i < Environment.GetCommandLineArgs().Length)
                        {
                            if (Enum.TryParse(Environment.GetCommandLineArgs()[i], out optionProjectType) == false)
                            {
                                throw new Exception("Bad project name");
                            }
                        }
                        else
                        {
                            throw new Exception("Missing project name");
                        }
                        break;

                    // Forces the single-instance mutex check even when the CheckMutex setting is
                    // off.
                    case "-check-mutex":
                        optionCheckMutex = true;
                        break;

                    // Passed to the UpdateManager constructor; stays empty when the option is
                    // absent.
                    case "-caption":
                        i++;
                        if (i < Environment.GetCommandLineArgs().Length)
                        {
                            optionCaption = Environment.GetCommandLineArgs()[i];
                        }
                        break;

                    // Unknown arguments are reported and skipped rather than treated as errors.
                    default:
                        Console.WriteLine("Unrecognized command line argument: [" + Environment.GetCommandLineArgs()[i] + "]");
                        break;
                }
            }
        }

        /// <summary>
        /// Configures logging rooted in the local application data folder, exits if another
        /// instance holds the mutex, then runs the uninstaller. A failure while configuring logging
        /// goes to the console because no logger exists yet; later failures go to the log.
        /// </summary>
        static void LaunchUninstallManager()
        {
            try
            {
                string appDataLocalFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // The setting only chooses which of two named configurations from config.log4net
                // is loaded.
                if (Settings.Default.PreserveUninstallationLogs == true)
                {
                    Log4netLogger.Configure("RzUninstallation", "config.log4net", appDataLocalFolder);
                }
                else
                {
                    Log4netLogger.Configure("Synapse", "config.log4net", appDataLocalFolder);
                }

                // Must exist before QuitIfAlreadyRunning, which writes through it.
                _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

                try
                {
                    QuitIfAlreadyRunning();

                    _logger.Debug("{0}: Uninstall Manager", MethodBase.GetCurrentMethod().Name);

                    _logger.Debug("{0}: IsAnAdministrator: [{1}]", MethodBase.GetCurrentMethod().Name, Utilities.IsAnAdministrator());
                    UninstallManager um = new UninstallManager();
                    um.Uninstall("");
                }
                catch (Exception ex1)
                {
                    _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex1);
                }
            }
            catch (Exception ex2)
            {
                Console.WriteLine("Failed to configure log4net" + ex2);
            }
        }

        /// <summary>
        /// Runs the update manager in the normal role, which shows the main window, or the helper
        /// role, which runs the pipe loop with no window. Steps run in this order: log setup from
        /// the project name, optional wait and kill of matching processes, single-instance check,
        /// pipe name choice, storage setup, then the WinForms message loop, which blocks until the
        /// application exits.
        /// </summary>
        static void LaunchUpdateManager()
        {
            try
            {
                // The project name selects the log configuration, so the project type must already
                // be parsed.
                string ProjectName = MainStorage.Instance.ProjectNameString(optionProjectType);

                Log4netLogger.Configure(ProjectName, "config.log4net");

                _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

                // The wait length comes from settings, in milliseconds; any error in the wait or
                // the kill is logged and the launch goes on.
                if (Settings.Default.KillSynapseUponLaunch == true)
                {
                    try
                    {
                        int milliseconds = Settings.Default.KillSynapseWait;
                        _logger.Debug("{0}: Sleeping for {1} milliseconds", MethodBase.GetCurrentMethod().Name, milliseconds);
                        Thread.Sleep(milliseconds);
                        _logger.Debug("{0}: Kill any outstanding instances of Synapse", MethodBase.GetCurrentMethod().Name);
                        KillIxtelinSynapseProcesses(_logger);
                    }
                    catch (Exception ex5)
                    {
                        _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex5.ToString());
                    }
                }

                try
                {
                    // Both roles run this check, each against its own mutex name; see
                    // CheckIfAlreadyRunning.
                    QuitIfAlreadyRunning();

                    if (runningAsAdminSubProcess == false)
                    {
                        _logger.Debug("{0}: Initial launch", MethodBase.GetCurrentMethod().Name);
                        // Example: an executable named UpdateMgr.exe gives 'UpdateMgr-' followed
                        // by a new GUID, so each launch gets a distinct pipe name.
                        Utilities.RUMNamedPipeName = Path.GetFileNameWithoutExtension(Util.GetProcessExeName()) + "-" + Guid.NewGuid().ToString();
                    }
                    else
                    {
                        // Reached when -admin was followed by an empty argument; with no pipe to
                        // connect to, the process ends with exit code -2.
                        if (string.IsNullOrEmpty(optionAdminNamedPipe) == false)
                        {
                            _logger.Debug("{0}: Got a valid named pipe for admin sub-process", MethodBase.GetCurrentMethod().Name);
                            Utilities.RUMNamedPipeName = optionAdminNamedPipe;
                        }
                        else
                        {
                            _logger.Debug("{0}: Attempted to launch as admin sub process, but named pipe is empty; exiting", MethodBase.GetCurrentMethod().Name);
                            System.Environment.Exit(-2);
                        }
                    }

                    _logger.Debug("{0}: Update Manager", MethodBase.GetCurrentMethod().Name);
                    _logger.Debug("{0}: Initializing", Util.GetProcessExeName());
                    _logger.Debug("{0}: runningAsAdminSubProcess = [{1}]", MethodBase.GetCurrentMethod().Name, runningAsAdminSubProcess);

                    // Storage must be set for the chosen project before UpdateManager is built,
                    // and the helper reads its Updates folder when checking each request.
                    MainStorage.Instance.Initialize(optionProjectType);

                    // Both calls must come before any window is created;
                    // SetCompatibleTextRenderingDefault throws once a window exists.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    _logger.Debug("{0}: Create UpdateManager object", MethodBase.GetCurrentMethod().Name);
                    // Built in both roles; the first argument is true only in the normal role.
                    UpdateManager um = new UpdateManager(!runningAsAdminSubProcess, optionCaption);

                    _logger.Debug("{0}: Starting main event loop", Util.GetProcessExeName());

                    // The helper's context has no form, so Application.Run keeps pumping messages
                    // until its worker thread calls Environment.Exit.
                    if (runningAsAdminSubProcess == true)
                    {
                        AdminApplicationContext adminAppcontext = new AdminApplicationContext(_logger);
                        Application.Run(adminAppcontext);
                    }
                    else
                    {
                        Application.Run(um.window);
                    }
                }
                catch (Exception ex4)
                {
                    _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex4);
                }

            }
            catch (Exception ex1)
            {
                Console.WriteLine("Failed to configure log4net" + ex1);
            }
        }

        /// <summary>
        /// Returns true when the named mutex already existed, meaning another instance in the same
        /// role is running, and false when the check is disabled by both option and setting. Any
        /// exception while creating the mutex ends the process with exit code -1. The parameter
        /// hides the static logger field but is given that same logger.
        /// </summary>
        static bool CheckIfAlreadyRunning(ILogger _logger)
        {
            bool result = false;
            try
            {
                if ((optionCheckMutex == true) || Settings.Default.CheckMutex)
                {
                    string appName = null;

                    _logger.Debug("{0}: Launched", Util.GetProcessExeName());
                    _logger.Debug("{0}: Checking for existing instance", Util.GetProcessExeName());

                    // The '-admin-' part gives the helper its own mutex name, so the helper and
                    // the normal role never block each other.
                    appName = "TorvaLix" + ((runningAsAdminSubProcess == true) ? "-admin-" : "");
                    appName = appName + "c5900e5a-4f03-494e-a915-246e43df172c";

                    bool createdNew;
                    // Requests initial ownership; createdNew is false when any process already
                    // created a mutex of this name. Keeping it in a static field keeps it alive,
                    // and held, for the life of the process.
                    instanceMutex = new Mutex(true, appName, out createdNew);

                    if (!createdNew)
                    {
                        _logger.Debug("{0}: is already running", Util.GetProcessExeName());

                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: {1}", Util.GetProcessExeName(), ex.ToString());
                System.Environment.Exit(-1);
            }
            return result;
        }

        /// <summary>
        /// Exits with code 0 when another instance is found, so code after the call only runs for
        /// the first instance. The static logger must be set before calling.
        /// </summary>
        static void QuitIfAlreadyRunning()
        {
            try
            {
                if (CheckIfAlreadyRunning(_logger) == true)
                {
                    _logger.Debug("{0}: is already running; exiting", Util.GetProcessExeName());
                    System.Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: {1}", Util.GetProcessExeName(), ex.ToString());
                System.Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Kills each process whose name starts with the fixed prefix tested below; one failed kill
        /// is logged and the loop goes on to the rest. A failure while listing processes is logged
        /// and ignored.
        /// </summary>
        static void KillIxtelinSynapseProcesses(ILogger _logger)
        {
            System.Diagnostics.Process[] processes = null;

            try
            {
                _logger.Debug("{0}: Start", MethodBase.GetCurrentMethod().Name);
                processes = System.Diagnostics.Process.GetProcesses();

                foreach (var process in processes)
                {
                    if (process.ProcessName.StartsWith("RzSynapse"))
                    {
                        _logger.Debug("{0}: Killing: [{1}]", MethodBase.GetCurrentMethod().Name, process.ToString());
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception ex1)
                        {
                            // Such as one that has exited meanwhile; the others are still ended
                            _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex1.Message);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
            }
        }

        //-------------------------------------------------------------------------------------------
        // Class Variables
        static bool optionDoUninstall = false;
        /// <summary>
        /// Path given after -uninstall; empty when none was given.
        /// </summary>
        static string optionUninstallPath = "";
        /// <summary>
        /// Pipe name given after -admin; becomes the helper's pipe name.
        /// </summary>
        static string optionAdminNamedPipe = "";
        static Storage_Project optionProjectType = (Storage_Project)0;
        /// <summary>
        /// Set as soon as -project is seen; update mode requires it.
        /// </summary>
        static bool optionGotProjectType = false;
        static bool optionCheckMutex = false;
        static string optionCaption = "";

        /// <summary>
        /// True only when -admin was followed by a value; selects the helper role and its mutex
        /// name.
        /// </summary>
        static bool runningAsAdminSubProcess = false;

        /// <summary>
        /// Shared by the launchers and the single-instance check; null until a launcher configures
        /// logging.
        /// </summary>
        static ILogger _logger = null;

        /// <summary>
        /// Holds the single-instance mutex; stays null when the check is disabled.
        /// </summary>
        static Mutex instanceMutex = null;
    }

    /// <summary>
    /// Message-loop context for the helper role: it shows no window, and on the first idle event it
    /// starts one worker thread that serves run requests from the named pipe until the pipe closes,
    /// then ends the process.
    /// </summary>
    class AdminApplicationContext : ApplicationContext
    {
        public AdminApplicationContext(ILogger aLogger)
        {
            _logger = aLogger;
            running = false;
            // Waiting for Idle delays the work until Application.Run has begun pumping messages.
            Application.Idle += new EventHandler(OnIdle);
        }

        /// <summary>
        /// The worker connects to the pipe named in Utilities.RUMNamedPipeName, then repeats: read
        /// one RzProcess request, run it, write it back with the exit code. A closed or broken pipe
        /// or a bad stream stops the loop; other errors are logged and the next request is read.
        /// </summary>
        void ProcessMessages()
        {
            ParameterizedThreadStart ts = delegate(object o)
            {
                bool quit = false;
                try
                {
                    NamedPipeClientStream pipeClient = new NamedPipeClientStream(Utilities.RUMNamedPipeName);
                    // Connect with no timeout waits until the server end of the pipe is available.
                    pipeClient.Connect();
                    while (quit == false)
                    {
                        try
                        {
                            // A new formatter with the custom binder is made for each request; the
                            // same formatter later writes the reply.
                            BinaryFormatter bf = new BinaryFormatter();
                            bf.Binder = new RzProcessBinder();
                            RzProcess rp = (RzProcess)bf.Deserialize(pipeClient);

                            // Only requests marked for elevation are served; any other is logged,
                            // gets no reply, and the loop reads the next request.
                            if (rp.RunElevated == false)
                            {
                                _logger.Debug("{0}: RunElevated should be true; something went awry: [{1}]", MethodBase.GetCurrentMethod().Name, rp.ToString());
                            }
                            else
                            {
                                ProcessStartInfo psi = Utilities.MakeProcessStartInfo(rp.FileName, rp.Arguments, rp.WorkingDirectory, rp.RunElevated);
                                _logger.Debug("{0}: process start info: [{1}]", MethodBase.GetCurrentMethod().Name, psi);

                                // Values sent back when the program never starts: Id 0 and
                                // ExitCode -1.
                                rp.Id = 0;
                                rp.ExitCode = -1;

                                // Both paths are made absolute first, so '..' segments are
                                // resolved before the prefix test, and the separator appended to
                                // the folder keeps a sibling such as 'Updates2' from matching.
                                // Example: with folder C:\App\Updates, C:\App\Updates\setup.exe
                                // passes, while C:\App\Updates\..\x.exe becomes C:\App\x.exe and
                                // is refused. The test is ordinal, so letter case must match.
                                try
                                {
                                    // Only an installer waiting in the project's Updates folder is run elevated
                                    if (Path.GetFullPath(rp.FileName).StartsWith(Path.GetFullPath(MainStorage.Instance.UpdatesFolder) + Path.DirectorySeparatorChar, StringComparison.Ordinal) == false)
                                    {
                                        throw new UnauthorizedAccessException("Not in the Updates folder [" + MainStorage.Instance.UpdatesFolder + "]");
                                    }
                                    Process prog = Process.Start(psi);
                                    // Blocks this worker until the program ends, so requests are
                                    // handled one at a time.
                                    prog.WaitForExit();
                                    rp.ExitCode = prog.ExitCode;
                                    prog.Dispose();
                                }
                                catch (Exception ex3)
                                {
                                    // Sent back with ExitCode -1, so that the update manager does not wait for it forever
                                    _logger.Debug("{0}: Process could not start. [{1}]", MethodBase.GetCurrentMethod().Name, ex3.ToString());
                                }

                                _logger.Debug("{0}: Returned from process: [{1}]", MethodBase.GetCurrentMethod().Name, rp);

                                // The reply is the request object with ExitCode filled in;
                                // WaitForPipeDrain waits until the other end has read it before
                                // the next read starts.
                                bf.Serialize(pipeClient, rp);
                                pipeClient.WaitForPipeDrain();
                            }
                        }
                        catch (ObjectDisposedException obdex)
                        {
                            // This and the next two catches set quit, ending the loop and then the
                            // process.
                            _logger.Debug("{0}: Server pipe closed; quitting this thread. [{1}]", MethodBase.GetCurrentMethod().Name, obdex.ToString());
                            quit = true;
                        }
                        catch (System.IO.IOException ioex)
                        {
                            _logger.Debug("{0}: Server pipe broke; quitting this thread. [{1}]", MethodBase.GetCurrentMethod().Name, ioex.ToString());
                            quit = true;
                        }
                        catch (System.Runtime.Serialization.SerializationException serex)
                        {
                            _logger.Debug("{0}: Serialization error; quitting this thread. [{1}]", MethodBase.GetCurrentMethod().Name, serex.ToString());
                            quit = true;
                        }
                        catch (Exception ex2)
                        {
                            // Any other error leaves quit false, so the loop keeps reading
                            // requests.
                            _logger.Debug("{0}: Launching admin sub-process failed. [{1}]", MethodBase.GetCurrentMethod().Name, ex2.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex.ToString());
                }

                // Reached after the loop ends or the connect fails; ending the whole process also
                // ends Application.Run.
                System.Environment.Exit(0);
            };

            RUMThread = new Thread(ts);
            RUMThread.Name = string.Format("RUMThread (ID: {0})", RUMThread.ManagedThreadId);
            RUMThread.Start(this);
        }

        void OnIdle(object sender, EventArgs e)
        {
            // Idle fires repeatedly; the flag makes the worker start only once.
            if (running == false)
            {
                running = true;
                ProcessMessages();
            }
        }

        //-------------------------------------------------------------------------------------------
        // Class Variables
        ILogger _logger;
        /// <summary>
        /// Set on the first idle event so ProcessMessages runs only once.
        /// </summary>
        bool running;
        /// <summary>
        /// The pipe worker; it ends the process itself when its loop finishes.
        /// </summary>
        Thread RUMThread;
    }
}
