/*
 * Starts resources\ExpeditionMapAssistant.exe beside this program only after confirming that no
 * part of its path is a link and that its SHA-256 equals a pinned value. The argument
 * "--check-package" runs just these checks and returns 0 silently, and any other argument fails.
 * Errors return 1, with a warning box shown outside check mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

static class CleanEntry
{
  internal static void NoLinks(string path)
  {
    // Each ancestor up to the root is tested, and paths that do not exist are skipped rather than
    // rejected.
    for (string cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
    {
      if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked files or folders are not supported.");
    }
  }
  internal static string Resolve(string folder)
  {
    string entry = Path.Combine(Path.GetFullPath(folder), "resources", "ExpeditionMapAssistant.exe");
    NoLinks(entry);
    using (FileStream file = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (SHA256 hash = SHA256.Create())
        if (BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != CleanPins.EntrySha) throw new IOException("The support files do not match this version.");
    return entry;
  }
  [STAThread] static int Main(string[] args)
  {
    bool check = args.Length == 1 && args[0] == "--check-package";
    try
    {
      if (args.Length > 0 && !check) throw new IOException("Unsupported argument.");
      string entry = Resolve(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
      if (check) return 0;
      using (FileStream file = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        using (SHA256 hash = SHA256.Create())
        {
          // Rehashing on this handle, which denies writers while open, checks the file while
          // writes stay blocked until the process has started.
          if (BitConverter.ToString(hash.ComputeHash(file)).Replace("-","") != CleanPins.EntrySha) throw new IOException("Support file changed.");
        }
        ProcessStartInfo info = new ProcessStartInfo(entry);
        info.WorkingDirectory = Path.GetDirectoryName(entry);
        info.UseShellExecute = false;
        using (Process launch = Process.Start(info)) { }
      }
      return 0;
    }
    catch (Exception ex)
    {
      if (!check) MessageBox.Show("Unable to open Map Assistant. Keep the EXE and resources folder together and extract the complete ZIP again if files are missing.\n\n" + ex.Message, "Expedition Map Assistant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return 1;
    }
  }
}
static class CleanPins { internal const string EntrySha = "4B500EB7C5FC9A96B2B0AC51532C05B45AABBBA5296DC6E38A53A5A5E20A7028"; }
