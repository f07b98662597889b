/*
 * Runs as a Windows service whose lifetime follows a child process. The constructor finds the
 * Windows drive and prepares a windowless Process for InstallUpdates.exe under the fixed install
 * folder. OnStart swaps in a pending InstallUpdates.exe.new and launches the child with the
 * service's start arguments. When the child exits, ProcessEnded stops the service, and OnStop
 * schedules a one-time task that replaces the service's own executable with a downloaded .new
 * copy. OnStart sets downloadDirectory and OnStop reads it, so the two must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using TaskScheduler = Microsoft.Win32.TaskScheduler;


namespace BrilanexUpdateService {
    public class BrilanexUpdateService : System.ServiceProcess.ServiceBase {
        protected const string PROCESSNAME = "InstallUpdates.exe";
        protected Process installUpdatesProcess;
        /// <summary>
        /// Set in OnStart to the install folder or the /D value; OnStop looks there for the new
        /// service executable.
        /// </summary>
        protected string downloadDirectory;
        /// <summary>
        /// Two-character drive prefix such as "C:", or empty; every fixed install path is built
        /// from it.
        /// </summary>
        private string windowsDrive;
        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog1;
        public BrilanexUpdateService() {
            InitializeComponent();
            // Creating an event source needs administrative rights, which the service has because
            // it is installed to run as LocalSystem.
            if (!System.Diagnostics.EventLog.SourceExists("BrilanexUpdateService")) {
                System.Diagnostics.EventLog.CreateEventSource(
                    "BrilanexUpdateService", "Application");
            }
            eventLog1.Source = "BrilanexUpdateService";
            eventLog1.Log = "Application";
            // get Windows drive in case it is not C:\
            string windowsPath = System.Environment.GetFolderPath(Environment.SpecialFolder.System);
            // For example "C:\Windows\system32" gives "C:". With an empty path, the install paths
            // below start with "\Program Files" and resolve against the current drive.
            windowsDrive = windowsPath == String.Empty ? String.Empty : windowsPath.Substring(0, 2);
            eventLog1.WriteEntry(String.Format("Windows drive: {0}", windowsDrive));
            string installUpdatePath = String.Format("{0}\\Program Files\\VelriRex\\Brilanex Connection\\{1}", windowsDrive, PROCESSNAME);
            eventLog1.WriteEntry(String.Format("installUpdatesPath {0}", installUpdatePath));
            installUpdatesProcess = new Process();
            installUpdatesProcess.StartInfo.FileName = installUpdatePath;

            // note we do not want to show a window
            // GUI will come from other user process
            installUpdatesProcess.StartInfo.CreateNoWindow = true;

        }
        /// <summary>
        /// Runs two independent steps, each with its own catch, so a failed replacement of
        /// InstallUpdates.exe is logged and the child is still launched.
        /// </summary>
        protected override void OnStart(string[] args) {
            eventLog1.WriteEntry("In OnStart");
            try {

                // set default directory
                downloadDirectory = String.Format("{0}\\Program Files\\VelriRex\\Brilanex Connection", windowsDrive);

                // look for and copy InstallUpdates.exe.new if it exists
                // the /D flag is used to specify our download directory
                // all of the parameters are the same as InstallUpdates so we append
                // them to start InstallUpdates
                bool downloadDirFound = false;
                List<String> cleanArgsList = new List<String>();
                // Everything after the first "/D" is taken as the directory. For args ["/x", "/D",
                // "C:\My", "Dir"], the loop collects "C:\My" and "Dir", and the join below
                // rebuilds "C:\My Dir".
                foreach (String arg in args) {
                    if (downloadDirFound) {
                        cleanArgsList.Add(arg);
                    }
                    if (arg == "/D") {
                        downloadDirFound = true;
                    }
                }
                if (downloadDirFound) {
                    downloadDirectory = String.Join(" ", cleanArgsList.ToArray());
                }

                // Strips one pair of surrounding quotes, so "\"C:\dl\"" becomes C:\dl. If /D is
                // the last argument, the joined string is empty and First() throws; the catch logs
                // this and leaves downloadDirectory empty.
                if (downloadDirectory.First() == '"' && downloadDirectory.Last() == '"') {
                    downloadDirectory = downloadDirectory.Substring(1, downloadDirectory.Length - 2);
                }

                eventLog1.WriteEntry(String.Format("downloadDirectory {0}", downloadDirectory));

                // The new copy is looked up in downloadDirectory but always moved to the fixed
                // install path. This happens before this service launches the child. On exactly
                // one match, the old file is deleted first because File.Move does not overwrite an
                // existing file.
                String[] idist = Directory.GetFiles(downloadDirectory, "InstallUpdates.exe.new");
                if (idist.Count() == 1) {
                    string realIUpath = String.Format("{0}\\Program Files\\VelriRex\\Brilanex Connection\\InstallUpdates.exe", windowsDrive);
                    File.Delete(realIUpath);
                    File.Move(idist[0], realIUpath);
                }
            } catch (Exception e) {
                eventLog1.WriteEntry(String.Format("Exception in OnStart installing new InstallUpdates.exe: {0}", e.ToString()));
            }
            try {
                // all this args mumbo jumbo is just to take care of the \ as last char
                // for directory names

                List<String> cleanArgsList = new List<String>();
                // Every argument is passed on quoted, including "/D" and the directory. A trailing
                // backslash is dropped because a backslash right before a closing quote would
                // escape that quote when the child parses its command line. For example, C:\dl\
                // becomes "C:\dl" and /D becomes "/D". An empty argument makes First() throw, and
                // the catch then skips starting the child.
                foreach (String arg in args) {
                    if (arg.First() == '"' && arg.Last() == '"') {
                        cleanArgsList.Add(arg);
                    } else if (arg.Last() == '\\') {
                        cleanArgsList.Add("\"" + arg.Remove(arg.Length - 1) + "\"");
                    } else {
                        cleanArgsList.Add("\"" + arg + "\"");
                    }
                }

                String args_out = String.Join(" ", cleanArgsList.ToArray());
                eventLog1.WriteEntry(String.Format("starting InstallUpdates with arguments {0}", args_out));

                installUpdatesProcess.StartInfo.Arguments = args_out;
                // Exited is raised only when EnableRaisingEvents is set; the handler ties the
                // service's lifetime to the child's.
                installUpdatesProcess.EnableRaisingEvents = true;
                installUpdatesProcess.Exited += new EventHandler(ProcessEnded);
                installUpdatesProcess.Start();
            } catch (Exception e) {
                eventLog1.WriteEntry(String.Format("Exception in OnStart starting: {0}", e.ToString()));
            }
        }
        /// <summary>
        /// Depends on downloadDirectory from OnStart. If it was never set or is empty, GetFiles
        /// throws and the catch only logs it.
        /// </summary>
        protected override void OnStop() {
            eventLog1.WriteEntry("In OnStop");
            // look for downloaded copy of ourselves which would be BrilanexUpdateService.exe.new
            try {
                String[] sdist = Directory.GetFiles(downloadDirectory, "BrilanexUpdateService.exe.new");
                eventLog1.WriteEntry(String.Format("Found {0} BrilanexUpdateService.exe.new in {1}", sdist.Count(), downloadDirectory));
                if (sdist.Count() == 1) {
                    // use the task scheduler to replace the file after the service has stopped
                    using (TaskScheduler.TaskService ts = new TaskScheduler.TaskService()) {

                        // Create a new task definition and assign properties
                        TaskScheduler.TaskDefinition td = ts.NewTask();
                        td.RegistrationInfo.Description = "Update the BrilanexUpdateService executable";

                        // A running executable cannot be overwritten, so the move waits for a task
                        // that fires 10 seconds from now, after the service has had time to exit.
                        td.Triggers.Add(new TaskScheduler.TimeTrigger(System.DateTime.Now.AddSeconds(10)));

                        string system = System.Environment.GetFolderPath(Environment.SpecialFolder.System);

                        // cmd /C move /Y overwrites the installed BrilanexUpdateService.exe with
                        // the .new file without prompting. Both paths are quoted because they
                        // contain spaces.
                        td.Actions.Add(new TaskScheduler.ExecAction(
                            String.Format("{0}\\cmd.exe", system),
                            String.Format("/C move /Y \"{0}\" \"{1}\"", sdist[0],
                                 String.Format("{0}\\Program Files\\VelriRex\\Brilanex Connection\\BrilanexUpdateService.exe", windowsDrive)),
                            null
                            ));

                        // Register the task in the root folder
                        ts.RootFolder.RegisterTaskDefinition(@"Update BrilanexUpdateService", td);
                    }
                }
            } catch (Exception e) {
                eventLog1.WriteEntry(String.Format("Exception attempting to schedule BrilanexUpdateService update: {0}", e.ToString()));
            }

        }
        /// <summary>
        /// Raised when the child exits. Stop() makes the service controller run OnStop, which
        /// checks for a pending service update.
        /// </summary>
        private void ProcessEnded(System.Object sender, System.EventArgs e) {
            try {
                eventLog1.WriteEntry(String.Format("{0} stopped", PROCESSNAME));
                this.Stop();
            } catch (Exception ex) {
                eventLog1.WriteEntry(String.Format("Exception caught in ProcessEnded {0}", ex.ToString()));
            }
        }
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates eventLog1, so it must run before the constructor sets its Source and Log.
        /// ServiceName must match the name used by ProjectInstaller and Program.
        /// </summary>
        private void InitializeComponent() {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // BrilanexUpdateService
            // 
            this.ServiceName = "BrilanexUpdateService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();

        }
    }
}
