/*
 * Entry point that runs the service under the service control manager when started with no
 * arguments. Given a single -install or -uninstall switch, it installs or uninstalls the service
 * instead, and any other arguments do nothing. Installation goes through an AssemblyInstaller over
 * this assembly, which runs its RunInstaller-marked installers. Every check looks the service up
 * by the name BrilanexUpdateService.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace BrilanexUpdateService {
    static class Program {
        static void Main(String[] args) {
            if (args.Length == 0) {
                ServiceBase.Run(new ServiceBase[] { new BrilanexUpdateService() });
                return;
            }

            if (args.Length == 1) {
                switch (args[0]) {
                    case "-install":
                        InstallService();
                        return;
                    case "-uninstall":
                        // Stops the service first so it is not removed while running; if stopping
                        // fails, the exception ends Main before uninstalling.
                        StopService();
                        UninstallService();
                        return;
                }
            }
        }
        /// <summary>
        /// Reading Status throws when no service of that name exists, and any such failure counts
        /// as not installed.
        /// </summary>
        static bool IsInstalled() {
            using (ServiceController controller =
                new ServiceController("BrilanexUpdateService")) {
                try {
                    ServiceControllerStatus status = controller.Status;
                } catch {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Status is read only after the service is known to exist, so this returns false rather
        /// than throwing for a missing service.
        /// </summary>
        static bool IsRunning() {
            using (ServiceController controller =
                new ServiceController("BrilanexUpdateService")) {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }
        static AssemblyInstaller GetInstaller() {
            AssemblyInstaller installer = new AssemblyInstaller(
                typeof(BrilanexUpdateService).Assembly, null);
            installer.UseNewContext = true;
            return installer;
        }
        static void InstallService() {
            if (IsInstalled()) return;

            try {
                using (AssemblyInstaller installer = GetInstaller()) {
                    // The same state dictionary goes to Install, Commit and Rollback. On failure,
                    // a failed rollback is ignored and the original exception is rethrown.
                    IDictionary state = new Hashtable();
                    try {
                        installer.Install(state);
                        installer.Commit(state);
                    } catch {
                        try {
                            installer.Rollback(state);
                        } catch { }
                        throw;
                    }
                }
            } catch {
                throw;
            }
        }
        static void UninstallService() {
            if (!IsInstalled()) return;
            try {
                using (AssemblyInstaller installer = GetInstaller()) {
                    IDictionary state = new Hashtable();
                    try {
                        installer.Uninstall(state);
                    } catch {
                        throw;
                    }
                }
            } catch {
                throw;
            }
        }
        static void StopService() {
            if (!IsInstalled()) return;
            using (ServiceController controller =
                new ServiceController("BrilanexUpdateService")) {
                try {
                    if (controller.Status != ServiceControllerStatus.Stopped) {
                        controller.Stop();
                        // Waits at most 10 seconds. If the service has not stopped by then,
                        // WaitForStatus throws, and the rethrow keeps UninstallService from
                        // running.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10));
                    }
                } catch (Exception) {
                    throw;
                }
            }
        }
    }
}
