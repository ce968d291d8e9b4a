/*
 * Shows a window that lists what happens to the project's pending installers, and applies them on
 * a background thread once the window is shown. A process that is not an administrator starts this
 * same exe elevated as an admin sub-process. It then sends each installer to that sub-process over
 * a named pipe as an RzProcess and reads back the same object with its exit code. An administrator
 * process starts each installer itself. Caption and folders come from
 * MainStorage.Instance.Project, so storage must be initialized before construction. Installers
 * that succeed are deleted, so a later run retries only the rest.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;

using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.UpdateManagerUI;

namespace Ixtelin.UpdateManager
{
    /// <summary>
    /// Applies the project's pending updates; the main process shows them in its window
    /// </summary>
    public class UpdateManager
    {
        /// <param name="aShowWindow">true in the main process, which alone has the window</param>
        /// <param name="aCaption">the window's title; the project's name when empty</param>
        public UpdateManager(bool aShowWindow, string aCaption)
        {
            // Without a window no thread starts, so ApplyUpdates and Report, which both invoke on
            // the window, never run with it null.
            if (aShowWindow == true)
            {
                window = new Form();
                window.Text = (string.IsNullOrEmpty(aCaption) == false) ? aCaption : MainStorage.Instance.ProjectNameString(MainStorage.Instance.Project);
                window.Icon = Utilities.GetAssemblyIcon();
                window.ClientSize = new Size(480, 240);
                window.StartPosition = FormStartPosition.CenterScreen;

                list = new ListBox();
                list.Dock = DockStyle.Fill;
                window.Controls.Add(list);

                // Starting on Shown means the window's handle exists before Report's first Invoke.
                window.Shown += delegate
                {
                    Thread thread = new Thread(ApplyUpdates);
                    // A background thread does not keep the process alive once the UI thread has
                    // ended.
                    thread.IsBackground = true;
                    thread.Start();
                };
            }
        }

        /// <summary>
        /// Runs every installer in the project's Updates folder, in name order, elevated, and removes
        /// those that exit with 0 or kRestartExitCode; asks for a restart when one of them needs it
        /// </summary>
        void ApplyUpdates()
        {
            try
            {
                string folder = MainStorage.Instance.UpdatesFolder;
                // Ordinal order decides the install order, e.g. 1-applies.sh runs before
                // 2-fails.sh, but 10-x would run before 2-x.
                string[] installers = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                _logger.Debug("{0}: [{1}] installers in [{2}]", MethodBase.GetCurrentMethod().Name, installers.Length, folder);

                if (installers.Length == 0)
                {
                    Report("Nothing to update");
                    return;
                }

                // A resource that is not an integer throws here, and the outer catch ends the run
                // with no installer started.
                int restartExitCode = int.Parse(Properties.Resources.kRestartExitCode);
                int applied = 0;
                bool restart = false;

                NamedPipeServerStream pipe = null;
                // The pipe stays null for an administrator, which makes Run start each installer
                // directly.
                if (Utilities.IsAnAdministrator() == false)
                {
                    try
                    {
                        pipe = StartAdminSubProcess();
                    }
                    catch (Exception ex)
                    {
                        // Such as a declined elevation prompt: no installer can run
                        _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
                        Report("Could not start the admin sub-process: " + ex.Message);
                        return;
                    }
                }

                // using accepts a null pipe; disposing it closes the server end after the last
                // installer.
                using (pipe)
                {
                    foreach (string installer in installers)
                    {
                        RzProcess rp = new RzProcess();
                        rp.FileName = installer;
                        rp.Arguments = "";
                        rp.WorkingDirectory = folder;
                        rp.RunElevated = true;

                        try
                        {
                            _logger.Debug("{0}: Running: [{1}]", MethodBase.GetCurrentMethod().Name, rp);
                            rp = Run(rp, pipe);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
                            Report(Path.GetFileName(installer) + ": could not start: " + ex.Message);
                            // An installer that cannot start is kept and counted as not applied.
                            continue;
                        }

                        // Exit code 0, e.g., deletes the installer and counts it; exit 5 keeps it
                        // for the next run and reports it failed.
                        if ((rp.ExitCode == 0) || (rp.ExitCode == restartExitCode))
                        {
                            File.Delete(installer);
                            applied++;
                            // Once any installer returns the restart code, restart stays true.
                            restart = restart || (rp.ExitCode == restartExitCode);
                            Report(Path.GetFileName(installer) + ": applied (exit code " + rp.ExitCode + ")");
                        }
                        else
                        {
                            Report(Path.GetFileName(installer) + ": failed (exit code " + rp.ExitCode + ")");
                        }
                    }
                }

                Report("Done: " + applied + " of " + installers.Length + " updates applied");

                // The prompt runs on the UI thread through Invoke, and its bool comes back here;
                // it is skipped entirely when no restart is needed.
                if ((restart == true) && ((bool)window.Invoke(new Func<bool>(RzRestartWindow.ShowRestartWindow)) == true))
                {
                    _logger.Debug("{0}: Restarting the computer", MethodBase.GetCurrentMethod().Name);
                    // shutdown /r /t 0 restarts at once, with no delay.
                    Process.Start("shutdown", "/r /t 0");
                }
            }
            catch (Exception ex)
            {
                // Any other failure ends the run after logging, and the list then gets no Done
                // line.
                _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Opens the named pipe, starts this exe elevated as its admin sub-process and waits for it to connect
        /// </summary>
        NamedPipeServerStream StartAdminSubProcess()
        {
            // The server end exists before the child starts, so the child has something to connect
            // to; WaitForConnection blocks with no time limit.
            NamedPipeServerStream pipe = new NamedPipeServerStream(Utilities.RUMNamedPipeName);
            string exe = Util.GetProcessExeName();
            // Gives, e.g., "-project Synapse -admin <pipe name>", so the sub-process opens the
            // same project and pipe.
            string arguments = "-project " + MainStorage.Instance.ProjectNameString(MainStorage.Instance.Project) + " -admin " + Utilities.RUMNamedPipeName;
            _logger.Debug("{0}: Starting [{1} {2}]", MethodBase.GetCurrentMethod().Name, exe, arguments);

            Process.Start(Utilities.MakeProcessStartInfo(exe, arguments, Path.GetDirectoryName(exe), true));
            pipe.WaitForConnection();
            return pipe;
        }

        /// <summary>
        /// Runs aProcess directly, or through the admin sub-process at the other end of aPipe
        /// </summary>
        /// <returns>aProcess with its exit code</returns>
        RzProcess Run(RzProcess aProcess, NamedPipeServerStream aPipe)
        {
            if (aPipe == null)
            {
                // RunElevated is true from ApplyUpdates, so MakeProcessStartInfo starts the
                // installer through the shell with the runas verb.
                using (Process prog = Process.Start(Utilities.MakeProcessStartInfo(aProcess.FileName, aProcess.Arguments, aProcess.WorkingDirectory, aProcess.RunElevated)))
                {
                    prog.WaitForExit();
                    aProcess.ExitCode = prog.ExitCode;
                }
                return aProcess;
            }

            // Requests and replies alternate strictly, one object each; the binder accepts only
            // RzProcess in the reply.
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new RzProcessBinder();
            bf.Serialize(aPipe, aProcess);
            // Blocks until the sub-process writes the RzProcess back with its ExitCode set.
            return (RzProcess)bf.Deserialize(aPipe);
        }

        /// <summary>
        /// Logs aLine and adds it to the window's list
        /// </summary>
        void Report(string aLine)
        {
            _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name, aLine);
            // Invoke waits until the UI thread has added the line, so lines appear in the order
            // they were reported.
            window.Invoke(new Action(() => list.Items.Add(aLine)));
        }

        //-------------------------------------------------------------------------------------------
        // Class Variables
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null unless the constructor was called with aShowWindow true.
        /// </summary>
        public Form window;
        ListBox list;
    }
}
