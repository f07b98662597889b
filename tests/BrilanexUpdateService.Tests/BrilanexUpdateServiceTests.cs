/*
 * Runs the update service in-process through a subclass, then polls the Application event log for
 * the service's entries and checks their messages. Each test instance makes its own download
 * folder and copies InstallUpdates.exe from the test output into a fixed install folder that all
 * tests share. RunUntilStopped returns once a closing message is logged, or throws after 15
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BrilanexUpdateService.Tests {
    public class BrilanexUpdateServiceTests {
        const string InstallFolder = "/Program Files/VelriRex/Brilanex Connection";
        readonly string stubPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUpdates.exe");
        /// <summary>
        /// A new GUID per test instance gives each test its own empty folder, and the last segment
        /// holds a space that the first test relies on.
        /// </summary>
        readonly string downloadFolder = Path.Combine(Path.GetTempPath(), "BrilanexUpdateService.Tests", Guid.NewGuid().ToString("N"), "Brilanex Downloads");

        class Service : global::BrilanexUpdateService.BrilanexUpdateService {
            public void Start(string[] args) {
                OnStart(args);
            }
        }

        public BrilanexUpdateServiceTests() {
            Directory.CreateDirectory(InstallFolder);
            Directory.CreateDirectory(downloadFolder);
            File.Copy(stubPath, Path.Combine(InstallFolder, "InstallUpdates.exe"), true);
        }

        // Starts the service and returns its event log entries once it has stopped itself.
        static List<string> RunUntilStopped(params string[] args) {
            Service service = new Service();
            EventLog log = new EventLog("Application");
            // Starting at the current count keeps entries from earlier runs out of the result.
            int next = log.Entries.Count;
            List<string> messages = new List<string>();
            service.Start(args);
            for (Stopwatch watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 15; Thread.Sleep(50)) {
                for (int count = log.Entries.Count; next < count; next++) {
                    EventLogEntry entry;
                    try {
                        entry = log.Entries[next];
                    } catch (NullReferenceException) {
                        break; // Mono counts an entry's file before it is written; read it on the next poll
                    }
                    if (entry.Source == "BrilanexUpdateService") {
                        messages.Add(entry.Message);
                    }
                }
                // Either prefix marks the end of the service's run in these tests; without one,
                // polling goes on for up to 15 seconds.
                if (messages.Any(m => m.StartsWith("Exception attempting to schedule") || m.StartsWith("Found 0 "))) {
                    return messages;
                }
            }
            throw new TimeoutException("the service did not stop itself");
        }

        [Fact]
        public void StartReplacesInstallUpdatesFromDownloadFolderAndStartsItWithQuotedArguments() {
            File.Delete(Path.Combine(InstallFolder, "InstallUpdates.exe"));
            File.Copy(stubPath, Path.Combine(downloadFolder, "InstallUpdates.exe.new"));
            // With a temp path free of spaces, this splits at the space in "Brilanex Downloads",
            // giving two words as an unquoted command line would.
            string[] words = downloadFolder.Split(' ');

            // The checks below expect the service to rejoin the words after /D into the folder
            // with its trailing backslash. They also expect it to quote each argument once,
            // leaving the already quoted /S as it is, and to pass the last word without its
            // backslash.
            List<string> log = RunUntilStopped("\"/S\"", "/D", words[0], words[1] + "\\");

            Assert.True(File.Exists(Path.Combine(InstallFolder, "InstallUpdates.exe")));
            Assert.False(File.Exists(Path.Combine(downloadFolder, "InstallUpdates.exe.new")));
            Assert.Contains(String.Format("downloadDirectory {0}\\", downloadFolder), log);
            Assert.Contains(String.Format("starting InstallUpdates with arguments \"/S\" \"/D\" \"{0}\" \"{1}\"", words[0], words[1]), log);
        }

        [Fact]
        public void StartStripsQuotesAroundDownloadFolder() {
            List<string> log = RunUntilStopped("/D", "\"" + downloadFolder + "\"");

            Assert.Contains(String.Format("downloadDirectory {0}", downloadFolder), log);
            Assert.Contains(String.Format("Found 0 BrilanexUpdateService.exe.new in {0}", downloadFolder), log);
        }

        [Fact]
        public void ServiceStopsItselfWhenInstallUpdatesExits() {
            List<string> log = RunUntilStopped();

            int stopped = log.IndexOf("InstallUpdates.exe stopped");
            Assert.True(stopped >= 0);
            // The stop message must come right after InstallUpdates exits.
            Assert.Equal("In OnStop", log[stopped + 1]);
        }

        [Fact]
        public void StopFindsNewServiceExeAndTriesToScheduleItsReplacement() {
            // An empty file is enough, because the check only expects one such file to be counted.
            File.WriteAllText(Path.Combine(downloadFolder, "BrilanexUpdateService.exe.new"), "");

            List<string> log = RunUntilStopped("/D", downloadFolder);

            Assert.Contains(String.Format("Found 1 BrilanexUpdateService.exe.new in {0}", downloadFolder), log);
            Assert.Contains(log, m => m.StartsWith("Exception attempting to schedule BrilanexUpdateService update: "));
        }

        [Fact]
        public void DownloadFlagWithoutFolderIsLoggedAndInstallUpdatesStillStarts() {
            // A /D with no folder after it must be logged as an exception without keeping
            // InstallUpdates from starting.
            List<string> log = RunUntilStopped("/D");

            Assert.Contains(log, m => m.StartsWith("Exception in OnStart installing new InstallUpdates.exe: "));
            Assert.Contains("starting InstallUpdates with arguments \"/D\"", log);
            Assert.Contains("InstallUpdates.exe stopped", log);
        }
    }
}
