/*
 * Turns on multicore JIT by recording and replaying a "Startup.profile" file in the local data
 * folder's ProfileOptimization directory; any failure silently leaves it off.
 */
using System.IO;
using System.Runtime;
namespace Daldelia.MyUtility {
    internal class Jit {
        internal static void TryEnableMultiCoreJit() {
            try {
                string mcDir = System.IO.Path.Combine(Globals.LocalDaldeliaData, "ProfileOptimization");
                if (!System.IO.Directory.Exists(mcDir)) {
                    System.IO.Directory.CreateDirectory(mcDir);
                }
                System.Runtime.ProfileOptimization.SetProfileRoot(mcDir);
                System.Runtime.ProfileOptimization.StartProfile("Startup.profile");
            } catch {
            }
        }
    }
}
