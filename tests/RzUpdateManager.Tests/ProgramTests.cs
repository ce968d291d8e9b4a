/*
 * Runs the built RzUpdateManager.exe as a child process with chosen arguments. Each test sets
 * XDG_DATA_HOME to a new temp folder, which .NET on Unix uses for LocalApplicationData, so each
 * test's storage and logs stay apart. Results are read from standard output, log files, and files
 * the test scripts write. Installers are shell scripts made executable with chmod.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using Ixtelin.UpdateManagerUI;
using Xunit;

namespace Ixtelin.UpdateManager.Tests
{
    /// <summary>
    /// Drives the built program from its command line, with LocalApplicationData in a new folder
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void CommandLineRejectsAMissingOrBadProjectAndSkipsAnUnknownArgument()
        {
            string dataHome = NewFolder();
            // With no arguments, the output holds the two texts directly next to each other.
            Assert.Contains("Failed to launch" + "System.Exception: Missing project name", Run(dataHome));
            // The unknown argument is reported and skipped, and parsing still reaches -project
            // Nope.
            string output = Run(dataHome, "-bogus", "-project", "Nope");
            Assert.Contains("Unrecognized command line argument: [-bogus]", output);
            Assert.Contains("Bad project name", output);
            // A rejected project name must not create any storage.
            Assert.False(Directory.Exists(Path.Combine(dataHome, "Ixtelin", "Synapse")));
        }

        [Fact]
        public void UninstallRemovesTheProjectStorageAndKeepsTheUninstallationLog()
        {
            string dataHome = NewFolder();
            // An installer waiting in Updates shows that the removal is recursive.
            string updates = Directory.CreateDirectory(Path.Combine(dataHome, "Ixtelin", "Synapse", "Updates")).FullName;
            File.WriteAllText(Path.Combine(updates, "installer.sh"), "");

            Run(dataHome, "-uninstall");

            Assert.False(Directory.Exists(Path.Combine(dataHome, "Ixtelin", "Synapse")));
            // The uninstallation log lives beside the removed Synapse folder, so it survives the
            // removal.
            Assert.Contains("Removed", File.ReadAllText(Path.Combine(dataHome, "Ixtelin", "RzUninstallation", "RzUninstallation.log")));
        }

        [Fact]
        public void AdminSubProcessRunsOnlyInstallersInTheUpdatesFolderAndReturnsTheirExitCode()
        {
            string dataHome = NewFolder();
            string updates = Directory.CreateDirectory(Path.Combine(dataHome, "Ixtelin", "Synapse", "Updates")).FullName;
            // The GUID keeps the pipe name unique between runs.
            string pipeName = "RzUpdateManagerTests-" + Guid.NewGuid();
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName))
            using (Process admin = Start(dataHome, "-project", "Synapse", "-admin", pipeName))
            {
                // The 30 s limit makes the test fail instead of hanging if the child never
                // connects.
                Assert.True(pipe.WaitForConnectionAsync().Wait(30000));
                BinaryFormatter bf = new BinaryFormatter();
                RzProcess sent = new RzProcess { FileName = Script(updates, "installer.sh", "exit 7"), Arguments = "", WorkingDirectory = updates, RunElevated = true };
                bf.Serialize(pipe, sent);

                RzProcess returned = (RzProcess)bf.Deserialize(pipe);

                Assert.Equal(sent.FileName, returned.FileName);
                // Exit 7 comes back unchanged, so the sub-process passes exit codes through
                // without reading them.
                Assert.Equal(7, returned.ExitCode);

                sent.FileName = Path.Combine(updates, "notes.txt");
                File.WriteAllText(sent.FileName, "not a program");
                bf.Serialize(pipe, sent);
                // A file inside Updates that cannot run comes back with -1.
                Assert.Equal(-1, ((RzProcess)bf.Deserialize(pipe)).ExitCode);

                string mark = Path.Combine(dataHome, "ran");
                // The script sits outside Updates, so the sub-process answers -1 and the mark file
                // is never written.
                sent.FileName = Script(dataHome, "elsewhere.sh", "touch " + mark);
                bf.Serialize(pipe, sent);
                Assert.Equal(-1, ((RzProcess)bf.Deserialize(pipe)).ExitCode);
                Assert.False(File.Exists(mark));
                // Dropping the connection must make the sub-process exit within 30 s.
                pipe.Disconnect();
                Assert.True(admin.WaitForExit(30000));
            }
        }

        [Fact]
        public void UpdateManagerEndsSynapseProcessesOnLaunch()
        {
            string dataHome = NewFolder();
            string synapse = Path.Combine(dataHome, "RzSynapseTest");
            // sleep 60 under its own name must be ended by the update manager's launch, well
            // before the 30 s wait runs out.
            File.Copy("/bin/sleep", synapse);
            using (Process running = Process.Start(synapse, "60"))
            using (Process updateManager = Start(dataHome, "-project", "Synapse"))
            {
                try
                {
                    Assert.True(running.WaitForExit(30000));
                }
                finally
                {
                    // The update manager keeps its window open, so it is always killed.
                    updateManager.Kill();
                }
            }
        }

        [Fact]
        public void UpdateManagerAppliesThePendingUpdatesAndKeepsAFailedOne()
        {
            string dataHome = NewFolder();
            string updates = Directory.CreateDirectory(Path.Combine(dataHome, "Ixtelin", "Synapse", "Updates")).FullName;
            string marks = Path.Combine(dataHome, "marks");
            // The 1- and 2- prefixes fix the run order, and the marks file records it.
            string applies = Script(updates, "1-applies.sh", "echo 1 >> " + marks);
            string fails = Script(updates, "2-fails.sh", "echo 2 >> " + marks + "\nexit 5");
            string log = Path.Combine(dataHome, "Ixtelin", "Synapse", "Synapse.log");

            using (Process updateManager = Start(dataHome, "-project", "Synapse"))
            {
                try
                {
                    // Polls every 100 ms, up to 300 times (about 30 s), until the log holds a Done
                    // line.
                    for (int i = 0; (i < 300) && ((File.Exists(log) == false) || (File.ReadAllText(log).Contains("Done: ") == false)); i++)
                    {
                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    updateManager.Kill();
                }
            }

            // 1-applies exits 0 and counts; 2-fails exits 5 and does not, giving 1 of 2.
            Assert.Contains("Done: 1 of 2 updates applied", File.ReadAllText(log));
            // Both scripts ran, in name order, even though the second failed.
            Assert.Equal("1\n2\n", File.ReadAllText(marks));
            Assert.False(File.Exists(applies));
            Assert.True(File.Exists(fails));
        }

        //-------------------------------------------------------------------------------------------
        // Helpers

        internal static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RzUpdateManagerTests", Guid.NewGuid().ToString())).FullName;
        }

        internal static string Script(string aFolder, string aName, string aBody)
        {
            string path = Path.Combine(aFolder, aName);
            File.WriteAllText(path, "#!/bin/sh\n" + aBody + "\n");
            // Waiting for chmod makes the script executable before anything runs it.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        internal static Process Start(string aDataHome, params string[] aArgs)
        {
            // Arguments are joined with spaces, so none of them may contain a space.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RzUpdateManager.exe"), string.Join(" ", aArgs));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = aDataHome;
            return Process.Start(psi);
        }

        static string Run(string aDataHome, params string[] aArgs)
        {
            using (Process process = Start(aDataHome, aArgs))
            {
                // Reading all output before waiting keeps the child from blocking on a full output
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        }
    }
}
