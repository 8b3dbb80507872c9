/*
 * Reads the precise system time as a FILETIME and returns milliseconds since the Unix epoch as a
 * double.
 */
namespace Expedition.Raster.SessionProfile
{
    internal static class SessionClock
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern void GetSystemTimePreciseAsFileTime(out long fileTime);
        /// <summary>
        /// Subtracts the FILETIME count at the Unix epoch and divides the 100-ns ticks by 10000,
        /// keeping sub-millisecond fractions.
        /// </summary>
        internal static double UnixNow() { long value; GetSystemTimePreciseAsFileTime(out value); return (value - 116444736000000000L) / 10000.0; }
    }
}
