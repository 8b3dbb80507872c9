/*
 * Checks whether the calling thread runs on a desktop whose name is a fixed prefix followed by
 * exactly 32 lower-case hex digits. TryCurrent reads the thread's desktop name through user32 and
 * passes it to IsAllowedName for the format check.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class SandboxDesktop
{
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetThreadDesktop(uint threadId);

    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(IntPtr handle, int index, StringBuilder data, uint length, out uint needed);

    internal static bool IsAllowedName(string name)
    {
        // The length must be the prefix plus 32 characters; any upper-case hex digit or other
        // character fails the loop below.
        if (name == null || name.Length != "CodexSandboxDesktop-".Length + 32 || !name.StartsWith("CodexSandboxDesktop-", StringComparison.Ordinal)) return false;
        for (int i = "CodexSandboxDesktop-".Length; i < name.Length; i++)
        {
            if ((name[i] < '0' || name[i] > '9') && (name[i] < 'a' || name[i] > 'f')) return false;
        }
        return true;
    }

    internal static bool TryCurrent(out string name)
    {
        name = null;
        IntPtr desktop = GetThreadDesktop(GetCurrentThreadId());
        // With no desktop handle the result is false and name stays null.
        if (desktop == IntPtr.Zero) return false;
        var data = new StringBuilder(128);
        uint needed;
        const int UOI_NAME = 2;
        // The length argument is in bytes: 128 UTF-16 characters make 256 bytes, matching the
        // builder capacity. A needed size outside 2..256 counts as failure.
        if (!GetUserObjectInformation(desktop, UOI_NAME, data, 256u, out needed) || needed < 2u || needed > 256u) return false;
        // The name is returned even when the format check then fails.
        name = data.ToString();
        return IsAllowedName(name);
    }
}
