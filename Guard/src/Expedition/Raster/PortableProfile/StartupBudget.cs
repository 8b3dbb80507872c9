/*
 * Runs the work on each item with the check called just before and just after it, so a throwing
 * check stops the loop between items.
 */
using System;
using System.Collections.Generic;

namespace Expedition.Raster.PortableProfile {
    internal static class StartupBudget {
        internal static void Each<T>(IEnumerable<T> values, Action<T> work, Action check) {
            foreach (T value in values) {
                check();
                work(value);
                check();
            }
        }
    }
}
