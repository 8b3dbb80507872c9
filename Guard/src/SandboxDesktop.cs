/*
 * Decides whether the calling thread runs on a desktop whose name is a fixed prefix followed by
 * exactly 32 lowercase hexadecimal characters. TryCurrent reads the thread's desktop name through
 * Win32 and passes it to IsAllowedName, returning false when any call fails or the reported size
 * is out of range.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class SandboxDesktop
{
    private const string NamePrefix = "CodexSandboxDesktop-";
    private const int UOI_NAME = 2;

    internal static bool IsAllowedName(string name)
    {
        // Length must equal the prefix plus 32 characters, and the prefix is matched ordinally, so
        // culture rules cannot change the result.
        if (name == null || name.Length != NamePrefix.Length + 32 || !name.StartsWith(NamePrefix, StringComparison.Ordinal))
        {
            return false;
        }

        for (int index = NamePrefix.Length; index < name.Length; index++)
        {
            char character = name[index];
            bool decimal_digit = character >= '0' && character <= '9';
            bool lowercase_hex = character >= 'a' && character <= 'f';
            // Uppercase hex letters fail here, so "A" rejects an otherwise valid name.
            if (!decimal_digit && !lowercase_hex)
            {
                return false;
            }
        }
        return true;
    }

    internal static bool TryCurrent(out string name)
    {
        name = null;
        IntPtr desktop = GetThreadDesktop(GetCurrentThreadId());
        if (desktop == IntPtr.Zero)
        {
            return false;
        }

        StringBuilder value = new StringBuilder(128);
        uint needed;
        // The length is in bytes, 128 UTF-16 characters being 256 bytes; needed below 2 is empty,
        // above 256 is truncated.
        if (!GetUserObjectInformation(desktop, UOI_NAME, value, (uint)(value.Capacity * 2), out needed)
            || needed < 2
            || needed > (uint)(value.Capacity * 2))
        {
            return false;
        }

        name = value.ToString();
        return IsAllowedName(name);
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetThreadDesktop(uint threadId);

    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(
        IntPtr handle, int index, StringBuilder data, uint length, out uint needed);
}
