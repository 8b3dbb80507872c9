/*
 * Supports one run: it sends newline-terminated JSON frames over a pipe with a size cap and a
 * timeout, resolves an existing run folder under the package root, and writes one-shot JSON
 * reports into that folder.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Expedition.Raster.PortableProfile;
using ExpeditionResourceGuard;

namespace Expedition.Raster
{
    static class PairPipe
    {
        internal static void SendJson(PipeStream pipe, string json, int timeout = 100)
        {
            // Strict UTF-8 throws on unpaired surrogates; the 16 KiB cap includes the trailing
            // newline.
            var bytes = new UTF8Encoding(false, true).GetBytes(json + "\n");
            if (bytes.Length > 16 * 1024) throw new GuardFailure("frame-size", 0);
            var write = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
            // The wait handle is left undisposed: under Mono, disposing it makes a later write's wait fail now and then.
            if (!write.AsyncWaitHandle.WaitOne(timeout)) throw new GuardFailure("frame-pipe-timeout", 0);
            pipe.EndWrite(write);
        }
        internal static string Folder(string runId)
        {
            // Allows 1 to 64 lowercase letters, digits or hyphens, with no leading hyphen, so no
            // separators or dots can reach Path.Combine.
            if (!Regex.IsMatch(runId, "\\A[a-z0-9][a-z0-9-]{0,63}\\z")) throw new GuardFailure("run-id", 0);
            var package = ProfilePaths.PackageRoot(AppDomain.CurrentDomain.BaseDirectory);
            var folder = Path.Combine(package, "runs", runId);
            GuardSupport.NoReparseAncestors(folder);
            if (!Directory.Exists(folder)) throw new GuardFailure("guard-owned-run-required", 0);
            return folder;
        }
        internal static void Report(string folder, string name, object data)
        {
            // CreateNew throws if the file exists, so a report is never overwritten.
            using (var stream = new FileStream(Path.Combine(folder, name), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                var bytes = new UTF8Encoding(false).GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data));
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
