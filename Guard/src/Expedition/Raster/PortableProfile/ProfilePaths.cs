/*
 * Resolves the package directory and reads source-settings.json from it. It refuses UNC paths,
 * drive roots, paths deeper than 64 levels and any existing path entry or ancestor marked as a
 * reparse point. Failures raise ProfileFailure with a short code. The guard callback runs between
 * every filesystem step, so a caller's time or stop check can abort the read partway;
 * FailureNotice formats and accepts single "FAIL code" lines drawn from its own list.
 */
using System;
using System.IO;
using System.Text;

namespace Expedition.Raster.PortableProfile {
    internal sealed class ProfileFailure : Exception {
        internal readonly string Code;
        internal ProfileFailure(string code)
            : base(code) {
            Code = code;
        }
    }

    internal static class FailureNotice {
        internal static readonly string[] Codes = { "source-settings-invalid", "source-settings-required", "source-layout-unsupported",
            "package-location-invalid", "path-depth-exceeded", "reparse-path-refused", "game-files-missing", "game-not-running",
            "game-version-unsupported", "selected-game-mismatch", "access-unavailable", "game-session-ended",
            "trial-time-ended", "map-window-stopped", "resource-limit", "assistant-stopped" };
        private static readonly System.Collections.Generic.HashSet<string> Allowed =
            new System.Collections.Generic.HashSet<string>(Codes, StringComparer.Ordinal);
        internal static bool IsAllowed(string code) { return code != null && Allowed.Contains(code); }
        internal static string Message(string code) {
            if (!IsAllowed(code)) { throw new ProfileFailure("invalid-failure-notice"); }
            return "FAIL " + code;
        }
        /// <summary>
        /// A notice is accepted only after ready, before done, and only if none was recorded
        /// earlier; anything else throws.
        /// </summary>
        internal static string Accept(string[] fields, bool ready, bool done, string previous) {
            if (!ready || done || previous != null || fields.Length != 2 || fields[0] != "FAIL" || !IsAllowed(fields[1])) {
                throw new ProfileFailure("invalid-failure-notice");
            }
            return fields[1];
        }
    }

    internal static class ProfilePaths {
        internal static string PackageRoot(string ownDirectory) {
            // UNC paths are refused before GetFullPath is called on them.
            if (string.IsNullOrWhiteSpace(ownDirectory) || ownDirectory.StartsWith("\\\\", StringComparison.Ordinal)) {
                throw new ProfileFailure("package-location-invalid");
            }
            string full = Path.GetFullPath(ownDirectory).TrimEnd('\\', '/');
            // Rejects roots: "C:\" trims to "C:", which fails the length test, and any other value
            // equal to its own trimmed root fails the second test. "C:\a" is the shortest path
            // that passes.
            if (full.Length < 4 || full == Path.GetPathRoot(full).TrimEnd('\\', '/')) {
                throw new ProfileFailure("package-location-invalid");
            }
            // The empty delegate means the package check runs without any abort callback.
            CheckAncestors(full, delegate { });
            return full;
        }

        internal static void CheckAncestors(string path, Action beforeIo) {
            // A missing entry yields null rather than a failure, so nonexistent paths pass and
            // only existing reparse points are refused.
            CheckAncestors(path, beforeIo, delegate(string entry) {
                try { return File.GetAttributes(entry); }
                catch (FileNotFoundException) { return (FileAttributes?)null; }
                catch (DirectoryNotFoundException) { return (FileAttributes?)null; }
            });
        }

        /// <summary>
        /// Walks from the full path up to the root; GetDirectoryName returns null at the root,
        /// which ends the loop. The walk allows 64 entries including the root.
        /// </summary>
        internal static void CheckAncestors(string path, Action beforeIo, Func<string, FileAttributes?> attributes) {
            int depth = 0;
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
                if (++depth > 64) { throw new ProfileFailure("path-depth-exceeded"); }
                beforeIo();
                FileAttributes? attr = attributes(current);
                if (attr.HasValue && (attr.Value & FileAttributes.ReparsePoint) != 0) {
                    throw new ProfileFailure("reparse-path-refused");
                }
                beforeIo();
            }
        }

        /// <summary>
        /// Call the guard before each step, so an abort raised by the guard leaves no half-read
        /// result behind.
        /// </summary>
        internal static SourceSelection ReadSourceSettingsAfterAck(string root, Action guard) {
            guard();
            string settings = Path.Combine(root, "source-settings.json");
            CheckAncestors(settings, guard);
            byte[] bytes;
            try {
                guard();
                using (FileStream stream = new FileStream(settings, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    guard();
                    // The size is checked before allocating, and a 2 to 4096 byte bound keeps the
                    // cast to int safe.
                    if (stream.Length < 2 || stream.Length > 4096L) { throw new ProfileFailure("source-settings-invalid"); }
                    bytes = new byte[(int)stream.Length];
                    int total = 0;
                    while (total < bytes.Length) {
                        guard();
                        int n = stream.Read(bytes, total, bytes.Length - total);
                        guard();
                        // A zero-byte read before the buffer is full means the file shrank while
                        // being read, which counts as invalid.
                        if (n == 0) { throw new ProfileFailure("source-settings-invalid"); }
                        total += n;
                    }
                }
            } catch (FileNotFoundException) {
                throw new ProfileFailure("source-settings-required");
            } catch (DirectoryNotFoundException) {
                throw new ProfileFailure("source-settings-required");
            }
            string text;
            // The second argument makes invalid UTF-8 throw instead of being replaced, and that
            // error is mapped to source-settings-invalid.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new ProfileFailure("source-settings-invalid"); }
            SourceSelection selection = SourceSelection.Parse(text);
            guard();
            CheckAncestors(selection.GameDirectory, guard);
            CheckAncestors(selection.Manifest, guard);
            // The expected game files are probed only for reparse points; a missing file passes
            // here because the probe returns null.
            foreach (string name in new string[] {
                "Expedition Into Darkness.exe", "GameAssembly.dll", "UnityPlayer.dll",
                "Expedition Into Darkness_Data/il2cpp_data/Metadata/global-metadata.dat" })
            {
                CheckAncestors(Path.Combine(selection.GameDirectory, name), guard);
            }
            guard();
            return selection;
        }
    }
}
