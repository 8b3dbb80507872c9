/*
 * Where the tests find the built package: out/package under the repository root, which is the
 * first folder above the test assembly that holds build.sh; and the processes running from a
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class TestSupport
{
    internal static string Root
    {
        get
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "build.sh"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }
    internal static string Package { get { return Path.Combine(Root, "out", "package"); } }
    internal static string Resources { get { return Path.Combine(Package, "resources"); } }
    /// <summary>
    /// The processes whose command line holds the folder and all the words.
    /// </summary>
    internal static int[] Pids(string folder, params string[] words)
    {
        List<int> found = new List<int>();
        foreach (string entry in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(entry), out pid)) continue;
            try { string line = File.ReadAllText(Path.Combine(entry, "cmdline")); if (line.Contains(folder) && words.All(line.Contains)) found.Add(pid); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return found.ToArray();
    }
}
