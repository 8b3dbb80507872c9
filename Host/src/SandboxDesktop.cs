/*
 * Reads the name of the desktop that the calling thread runs on, and succeeds only when that name
 * matches a fixed naming pattern.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class SandboxDesktop {
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetThreadDesktop(uint threadId);
    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder data, uint length, out uint needed);

    internal static bool IsAllowedName(string name) {
        const string prefix = "CodexSandboxDesktop-";
        // A valid name is the fixed prefix plus exactly 32 lowercase hex digits, 52 characters in
        // all. Uppercase hex, null or any other length fails.
        if (name == null || name.Length != prefix.Length + 32 || !name.StartsWith(prefix, StringComparison.Ordinal)) return false;
        for (int index = prefix.Length; index < name.Length; index++)
            if ((name[index] < '0' || name[index] > '9') && (name[index] < 'a' || name[index] > 'f')) return false;
        return true;
    }
    internal static bool TryCurrent(out string name) {
        name = null;
        IntPtr handle = GetThreadDesktop(GetCurrentThreadId());
        if (handle == IntPtr.Zero) return false;
        var data = new StringBuilder(128); uint needed;
        // A 128-character builder holds the 256 bytes passed as its length. A reported size under
        // 2 or over 256 counts as failure, as does a name that fails the pattern.
        if (!GetUserObjectInformation(handle, 2, data, 256, out needed) || needed < 2 || needed > 256) return false;
        name = data.ToString();
        return IsAllowedName(name);
    }
}
