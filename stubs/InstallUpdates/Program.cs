// Stand-in for InstallUpdates.exe, the product's updater, which is not part of this source.
// BrilanexUpdateService starts it; this one says so, prints the arguments it got, one a line, and exits 0.
using System;

namespace InstallUpdates {
    static class Program {
        static int Main(String[] args) {
            Console.WriteLine("InstallUpdates stand-in started with {0} argument(s)", args.Length);
            foreach (String arg in args) {
                Console.WriteLine(arg);
            }
            return 0;
        }
    }
}
