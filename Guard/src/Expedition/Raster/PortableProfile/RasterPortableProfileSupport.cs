/*
 * Turns a small JSON settings text into a validated game directory and the path of the app
 * manifest that sits beside it. Parse walks the text with a cursor index that Skip, Want and
 * StringToken share by ref. It accepts exactly two string members in either order, then hands the
 * directory to FromDirectory. FromDirectory checks the drive-rooted form, each path component, and
 * a steamapps\common\<folder> layout. Every rejection throws ProfileFailure with a short code
 * instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Expedition.Raster.PortableProfile {
    internal sealed class SourceSelection {
        internal readonly string GameDirectory, Manifest;
        SourceSelection(string game, string manifest) { GameDirectory=game; Manifest=manifest; }
        internal static SourceSelection FromDirectory(string value) {
            // Only drive-letter absolute paths pass: "D:\Games\X" clears the first checks, while
            // "\\server\share" or "Games\X" fail because value[1] must be ':' and value[2] a
            // slash. Quotes, CR, LF and NUL are refused outright.
            if (String.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.IndexOfAny(new[] {'\r','\n','\0','"'}) >= 0 ||
                value.Length < 3 || !((value[0]>='A'&&value[0]<='Z')||(value[0]>='a'&&value[0]<='z')) || value[1] != ':' || (value[2] != '\\' && value[2] != '/'))
                throw new ProfileFailure("source-settings-invalid");
            String[] components = value.Replace('/', '\\').Split(new[] {'\\'});
            // Index 0 is the drive ("C:") and is skipped, since ':' is an invalid file-name
            // character. Later components reject "." and "..", trailing dots or spaces (which
            // Windows strips) and invalid file-name characters. An empty component from a doubled
            // or trailing slash still passes this loop.
            for (int index = 1; index < components.Length; index++) {
                if (components[index] == "." || components[index] == ".." || components[index].EndsWith(".", StringComparison.Ordinal) ||
                    components[index].EndsWith(" ", StringComparison.Ordinal) || components[index].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new ProfileFailure("source-settings-invalid");
            }
            String game;
            // The trailing backslash is trimmed so that GetFileName returns the last folder rather
            // than an empty string.
            try { game = Path.GetFullPath(value).TrimEnd('\\'); }
            catch { throw new ProfileFailure("source-settings-invalid"); }
            // At a drive root, common and steamApps come back null and GetFileName(null) returns
            // null, so the name checks below fail instead of throwing.
            String common = Path.GetDirectoryName(game), steamApps = common == null ? null : Path.GetDirectoryName(common);
            if (!String.Equals(Path.GetFileName(game), "Expedition Into Darkness Demo", StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(Path.GetFileName(common), "common", StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(Path.GetFileName(steamApps), "steamapps", StringComparison.OrdinalIgnoreCase))
                throw new ProfileFailure("source-layout-unsupported");
            // The manifest path is only derived here; whether the file exists is not checked.
            return new SourceSelection(game, Path.Combine(steamApps, "appmanifest_5041080.acf"));
        }
        internal static SourceSelection Parse(String json) {
            // Both the character count and the UTF-8 byte count are capped at 4096.
            if (json == null || json.Length < 2 || json.Length > 4096 || Encoding.UTF8.GetByteCount(json) > 4096)
                throw new ProfileFailure("source-settings-invalid");
            int index = 0; var values = new Dictionary<String,String>(StringComparer.Ordinal);
            Skip(json, ref index); Want(json, ref index, '{'); Skip(json, ref index);
            // Exactly two pairs are read. A third member or a missing comma fails at Want, and a
            // repeated or unknown key fails the check below.
            for (int pair = 0; pair < 2; pair++) {
                String key = StringToken(json, ref index); Skip(json, ref index); Want(json, ref index, ':'); Skip(json, ref index);
                String value = StringToken(json, ref index);
                if ((key != "schema" && key != "gameDirectory") || values.ContainsKey(key)) throw new ProfileFailure("source-settings-invalid");
                values.Add(key, value); Skip(json, ref index);
                if (pair == 0) { Want(json, ref index, ','); Skip(json, ref index); }
            }
            Want(json, ref index, '}'); Skip(json, ref index);
            // index must reach the end of the text, so anything but whitespace after the closing
            // brace is refused.
            if (index != json.Length || !values.ContainsKey("schema") || values["schema"] != "eid.source-settings.v1" || !values.ContainsKey("gameDirectory"))
                throw new ProfileFailure("source-settings-invalid");
            return FromDirectory(values["gameDirectory"]);
        }
        static void Skip(String s,ref int i){while(i<s.Length&&(s[i]==' '||s[i]=='\t'||s[i]=='\r'||s[i]=='\n')) i++;}
        static void Want(String s,ref int i,char c){if(i>=s.Length||s[i++]!=c)throw new ProfileFailure("source-settings-invalid");}
        /// <summary>
        /// Scans from the opening quote to the first unescaped quote, tracking only whether the
        /// previous character was a backslash. It then lets JavaScriptSerializer decode the whole
        /// quoted slice, escapes included. A missing closing quote, or a slice that does not decode
        /// to a string, becomes source-settings-invalid.
        /// </summary>
        static String StringToken(String s,ref int i){
            int start=i; Want(s,ref i,'"'); bool escape=false;
            while(i<s.Length){ char c=s[i++]; if(escape)escape=false; else if(c=='\\')escape=true; else if(c=='"'){
                try { var value=new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(s.Substring(start,i-start)) as String;
                    if(value==null)throw new FormatException(); return value;} catch { throw new ProfileFailure("source-settings-invalid"); }}}
            throw new ProfileFailure("source-settings-invalid");
        }
    }
}
