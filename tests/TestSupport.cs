/*
 * Where the tests find the built package: out/package under the repository root, which is the
 * first folder above the test assembly that holds build.sh.
 */
using System;
using System.IO;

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
}
