/*
 * The launcher's files in its package folder, the folder holding this program (resources/): pins
 * held open with FileShare.Read, the PE check of the pinned guard, the saved game folder in
 * source-settings.json (restored at start, written after the folder dialog, compared again when a
 * session starts) and the guard's report runs/RUN/guard.json. The folder and link rules and the
 * hash pin are part 3's ProfilePaths and GuardSupport, joined here; their failures become the
 * OrdinaryFailure codes that LauncherWire.Error knows.
 */
using System;
using System.IO;
using System.Text;
using Expedition.PlayerLauncher.Binding;
using Expedition.Raster.PortableProfile;
using ExpeditionResourceGuard;

namespace Expedition.PlayerLauncher.Ordinary {
    internal static class OrdinaryFiles {
        private const string Settings = "source-settings.json";
        internal static string Root() { try { return ProfilePaths.PackageRoot(AppDomain.CurrentDomain.BaseDirectory); } catch (ProfileFailure failure) { throw new OrdinaryFailure(failure.Code); } }
        /// <summary>
        /// Refuses a link anywhere from the path up to its root, and a walk deeper than 64 levels.
        /// </summary>
        internal static void NoReparse(string path, Action check = null) { try { ProfilePaths.CheckAncestors(path, check ?? delegate { }); } catch (ProfileFailure failure) { throw new OrdinaryFailure(failure.Code); } }
        /// <summary>
        /// A missing, oversized or different file is package-unavailable.
        /// </summary>
        internal static FileStream Pin(string path, string sha, Action check) {
            check(); NoReparse(path, check);
            try { return GuardSupport.Pin(path, sha.ToUpperInvariant()); } catch { throw new OrdinaryFailure("package-unavailable"); }
        }
        /// <summary>
        /// Needs the MZ header and the PE signature at the offset it names; the pin is left at its
        /// start.
        /// </summary>
        internal static void Pe(FileStream pin, Action check) {
            byte[] dos = Bytes(pin, 0, 64, "package-unavailable", check);
            byte[] pe = dos[0] == 'M' && dos[1] == 'Z' ? Bytes(pin, BitConverter.ToInt32(dos, 60), 4, "package-unavailable", check) : null;
            pin.Position = 0;
            if (pe == null || pe[0] != 'P' || pe[1] != 'E' || pe[2] != 0 || pe[3] != 0) { throw new OrdinaryFailure("package-unavailable"); }
        }
        /// <summary>
        /// Null when nothing is saved. The label is the saved gameDirectory text once ParseSaved has
        /// accepted the file, so it can be normalized again when a session starts.
        /// </summary>
        internal static string RestoreSavedChoice() {
            string path = Path.Combine(Root(), Settings), text; NoReparse(path);
            try { using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { text = Text(file, 4096, "source-settings-invalid", delegate { }); } }
            catch (FileNotFoundException) { return null; }
            OrdinaryChoice.ParseSaved(text);
            return (string)StrictJson.Object(text)["gameDirectory"];
        }
        /// <summary>
        /// Serialize refuses a folder that Normalize refuses, before anything is written.
        /// </summary>
        internal static string WriteUserChoice(string chosen) {
            string text = OrdinaryChoice.Serialize(chosen), path = Path.Combine(Root(), Settings); NoReparse(path);
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return OrdinaryChoice.Normalize(chosen);
        }
        /// <summary>
        /// Holds the settings file for the session once it still names the confirmed folder.
        /// </summary>
        internal static FileStream PinConfirmedChoice(string root, string choice, Action check) {
            string path = Path.Combine(root, Settings); check(); NoReparse(path, check); FileStream pin;
            try { pin = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); } catch (FileNotFoundException) { throw new OrdinaryFailure("source-settings-required"); }
            try { if (OrdinaryChoice.ParseSaved(Text(pin, 4096, "source-settings-invalid", check)) != choice) { throw new OrdinaryFailure("source-settings-invalid"); } pin.Position = 0; return pin; }
            catch { pin.Dispose(); throw; }
        }
        /// <summary>
        /// The report is read whole, at most 65536 bytes, the most StrictJson takes.
        /// </summary>
        internal static string ReadReceipt(string root, string run, Action check) {
            string path = Path.Combine(root, "runs", run, "guard.json"); check(); NoReparse(path, check);
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { return Text(file, 65536, "control-unavailable", check); }
        }
        private static string Text(FileStream file, int max, string code, Action check) {
            if (file.Length > max) { throw new OrdinaryFailure(code); }
            byte[] bytes = Bytes(file, 0, (int)file.Length, code, check);
            try { return new UTF8Encoding(false, true).GetString(bytes); } catch (DecoderFallbackException) { throw new OrdinaryFailure(code); }
        }
        private static byte[] Bytes(FileStream file, long at, int count, string code, Action check) {
            if (at < 0 || at + count > file.Length) { throw new OrdinaryFailure(code); }
            byte[] bytes = new byte[count]; file.Position = at;
            for (int done = 0, n; done < count; done += n) { check(); if ((n = file.Read(bytes, done, count - done)) == 0) { throw new OrdinaryFailure(code); } }
            return bytes;
        }
    }
}
