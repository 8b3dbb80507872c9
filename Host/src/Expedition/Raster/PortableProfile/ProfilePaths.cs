/*
 * Validates where the game install lives before anything reads it. ReadSourceSettingsAfterAck
 * loads a size-capped settings file from the package root, and Parse accepts only a two-member
 * JSON object. FromDirectory then checks the path's shape and folder layout and derives the
 * manifest path. Each path touched is walked by CheckAncestors, which refuses reparse points and
 * runs the caller's guard between I/O steps so a stop can abort midway. Failures surface as
 * ProfileFailure codes, and FailureNotice limits which codes may be sent.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace Expedition.Raster.PortableProfile
{
    sealed class ProfileFailure : Exception
    {
        internal readonly string Code;
        internal ProfileFailure(string code) : base(code) { Code = code; }
    }

    sealed class SourceSelection
    {
        internal readonly string GameDirectory, Manifest;
        SourceSelection(string game, string manifest) { GameDirectory = game; Manifest = manifest; }
        internal static SourceSelection FromDirectory(string value)
        {
            // Only an absolute drive-letter path is accepted, with a backslash or slash after the
            // colon. It must be 3 to 1024 characters long, with no CR, LF, NUL or double quote.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.IndexOfAny(new[] { '\r', '\n', '\0', '"' }) >= 0 ||
                value.Length < 3 || !(value[0] >= 'A' && value[0] <= 'Z' || value[0] >= 'a' && value[0] <= 'z') ||
                value[1] != ':' || (value[2] != '\\' && value[2] != '/')) throw new ProfileFailure("source-settings-invalid");
            // Segments after the drive are checked before GetFullPath could fold them away. ".",
            // ".." and names ending in a dot or space are refused. Empty segments from doubled
            // separators pass.
            var rawParts = value.Replace('/', '\\').Split('\\');
            for (int i = 1; i < rawParts.Length; i++)
                if (rawParts[i] == "." || rawParts[i] == ".." || rawParts[i].EndsWith(".", StringComparison.Ordinal) || rawParts[i].EndsWith(" ", StringComparison.Ordinal) ||
                    rawParts[i].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ProfileFailure("source-settings-invalid");
            string game;
            try { game = Path.GetFullPath(value).TrimEnd('\\'); }
            catch { throw new ProfileFailure("source-settings-invalid"); }
            // common holds the game folder's parent, and steamapps holds the folder above
            // that. Near a drive root GetDirectoryName returns null, and GetFileName(null) returns
            // null. The name checks then fail with source-layout-unsupported instead of throwing.
            var common = Path.GetDirectoryName(game);
            var steamapps = common == null ? null : Path.GetDirectoryName(common);
            if (!string.Equals(Path.GetFileName(game), "Expedition Into Darkness Demo", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(common), "common", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(steamapps), "steamapps", StringComparison.OrdinalIgnoreCase))
                throw new ProfileFailure("source-layout-unsupported");
            return new SourceSelection(game, Path.Combine(steamapps, "appmanifest_5041080.acf"));
        }

        internal static SourceSelection Parse(string json)
        {
            // Caps both the character count and the UTF-8 byte count at 4096.
            if (json == null || json.Length < 2 || json.Length > 4096 || Encoding.UTF8.GetByteCount(json) > 4096) throw new ProfileFailure("source-settings-invalid");
            int i = 0;
            var fields = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            Skip(json, ref i); Want(json, ref i, '{'); Skip(json, ref i);
            // Exactly two members are read, in either order; an unknown name or a repeat, such as
            // two schema members, fails.
            for (int count = 0; count < 2; count++)
            {
                var name = StringToken(json, ref i); Skip(json, ref i); Want(json, ref i, ':'); Skip(json, ref i);
                var value = StringToken(json, ref i);
                if ((name != "schema" && name != "gameDirectory") || fields.ContainsKey(name)) throw new ProfileFailure("source-settings-invalid");
                fields.Add(name, value); Skip(json, ref i);
                if (count == 0) { Want(json, ref i, ','); Skip(json, ref i); }
            }
            Want(json, ref i, '}'); Skip(json, ref i);
            // Anything other than whitespace after the closing brace leaves i short of the length
            // and fails.
            if (i != json.Length || !fields.ContainsKey("schema") || fields["schema"] != "eid.source-settings.v1" || !fields.ContainsKey("gameDirectory"))
                throw new ProfileFailure("source-settings-invalid");
            return FromDirectory(fields["gameDirectory"]);
        }
        static void Skip(string s, ref int i) { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++; }
        static void Want(string s, ref int i, char c) { if (i >= s.Length || s[i++] != c) throw new ProfileFailure("source-settings-invalid"); }
        static string StringToken(string s, ref int i)
        {
            int start = i; Want(s, ref i, '"'); bool escaped = false;
            // Scans to the first unescaped quote, then hands the whole literal, quotes included,
            // to JavaScriptSerializer to decode escapes. A literal that does not decode to a
            // string fails, and so does a missing closing quote.
            while (i < s.Length) { char c = s[i++]; if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') {
                try { var value = new JavaScriptSerializer().DeserializeObject(s.Substring(start, i - start)) as string; if (value == null) throw new FormatException(); return value; }
                catch { throw new ProfileFailure("source-settings-invalid"); } } }
            throw new ProfileFailure("source-settings-invalid");
        }
    }

    static class ProfilePaths
    {
        internal static string PackageRoot(string ownDirectory)
        {
            // Refuses UNC paths that begin with two backslashes.
            if (string.IsNullOrWhiteSpace(ownDirectory) || ownDirectory.StartsWith("\\\\", StringComparison.Ordinal)) throw new ProfileFailure("package-location-invalid");
            string path = Path.GetFullPath(ownDirectory).TrimEnd('\\', '/');
            // A drive root such as C:\ trims to C:, which equals its trimmed root, so it is
            // refused.
            if (path.Length < 4 || path == Path.GetPathRoot(path).TrimEnd('\\', '/')) throw new ProfileFailure("package-location-invalid");
            CheckAncestors(path, delegate { });
            return path;
        }
        /// <summary>
        /// A missing file or folder yields null and passes; other I/O errors propagate to the
        /// caller.
        /// </summary>
        internal static void CheckAncestors(string path, Action beforeIo)
        {
            CheckAncestors(path, beforeIo, entry => {
                try { return File.GetAttributes(entry); }
                catch (FileNotFoundException) { return null; }
                catch (DirectoryNotFoundException) { return null; }
            });
        }
        /// <summary>
        /// Walks from the full path up to the drive root, where GetDirectoryName returns null. Any
        /// existing entry flagged as a reparse point fails, and so does a walk deeper than 64
        /// levels. beforeIo runs before and after each lookup.
        /// </summary>
        internal static void CheckAncestors(string path, Action beforeIo, Func<string, FileAttributes?> attributes)
        {
            int depth = 0;
            for (var item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                if (++depth > 64) throw new ProfileFailure("path-depth-exceeded");
                beforeIo();
                var value = attributes(item);
                if (value != null && (value.Value & FileAttributes.ReparsePoint) != 0) throw new ProfileFailure("reparse-path-refused");
                beforeIo();
            }
        }
        internal static SourceSelection ReadSourceSettingsAfterAck(string root, Action guard)
        {
            guard();
            string path = Path.Combine(root, "source-settings.json");
            CheckAncestors(path, guard); // stop on root/this file before opening its payload
            byte[] bytes;
            try
            {
                guard();
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Size is checked on the opened stream, so the buffer below is at most 4096
                    // bytes.
                    guard(); if (stream.Length < 2 || stream.Length > 4096) throw new ProfileFailure("source-settings-invalid");
                    bytes = new byte[(int)stream.Length];
                    // Read may return fewer bytes than asked, so this loops. A zero read before
                    // the buffer fills means the file shrank, and that fails.
                    for (int done = 0; done < bytes.Length;) { guard(); int n = stream.Read(bytes, done, bytes.Length - done); guard(); if (n == 0) throw new ProfileFailure("source-settings-invalid"); done += n; }
                }
            }
            catch (FileNotFoundException) { throw new ProfileFailure("source-settings-required"); }
            catch (DirectoryNotFoundException) { throw new ProfileFailure("source-settings-required"); }
            string json;
            try { json = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new ProfileFailure("source-settings-invalid"); }
            var selection = SourceSelection.Parse(json);
            // The game folder, the manifest and each required path are walked too. These walks
            // only refuse reparse points, because absent entries pass.
            guard(); CheckAncestors(selection.GameDirectory, guard); CheckAncestors(selection.Manifest, guard);
            string[] required = new[] { "Expedition Into Darkness.exe", "GameAssembly.dll", "UnityPlayer.dll", "Expedition Into Darkness_Data/il2cpp_data/Metadata/global-metadata.dat" };
            foreach (var item in required) CheckAncestors(Path.Combine(selection.GameDirectory, item), guard);
            guard();
            return selection;
        }
    }

    static class FailureNotice
    {
        /// <summary>
        /// Fixed list of codes allowed in a notice, matched ordinally and case-sensitively.
        /// </summary>
        internal static readonly string[] Codes = new[] {
            "source-settings-invalid", "source-settings-required", "source-layout-unsupported", "package-location-invalid", "path-depth-exceeded",
            "reparse-path-refused", "game-files-missing", "game-not-running", "game-version-unsupported", "selected-game-mismatch",
            "access-unavailable", "game-session-ended", "trial-time-ended", "map-window-stopped", "resource-limit", "assistant-stopped" };
        static readonly System.Collections.Generic.HashSet<string> Allowed = new System.Collections.Generic.HashSet<string>(Codes, StringComparer.Ordinal);
        internal static bool IsAllowed(string code) { return code != null && Allowed.Contains(code); }
        internal static string Message(string code)
        {
            if (!IsAllowed(code)) throw new ProfileFailure("invalid-failure-notice");
            return "FAIL " + code;
        }
        /// <summary>
        /// Accepts one notice only: the channel must be ready, not done, and hold no earlier
        /// failure. The fields must be exactly FAIL and an allowed code, the inverse of Message, so
        /// FAIL with resource-limit returns resource-limit.
        /// </summary>
        internal static string Accept(string[] fields, bool ready, bool done, string previous)
        {
            if (!ready || done || previous != null || fields.Length != 2 || fields[0] != "FAIL" || !IsAllowed(fields[1])) throw new ProfileFailure("invalid-failure-notice");
            return fields[1];
        }
    }

    static class StartupBudget
    {
        /// <summary>
        /// Calls check before and after each item, so a budget check can throw between items and
        /// stop the loop.
        /// </summary>
        internal static void Each<T>(System.Collections.Generic.IEnumerable<T> values, Action<T> work, Action check)
        {
            foreach (var value in values) { check(); work(value); check(); }
        }
    }
}
