/*
 * Reads the JSON the host and the map window exchange. Json is the one serializer both sides use;
 * the accessors check one member each and throw FormatException on a missing member or a value of
 * the wrong kind. ParsePose reads one pose frame, as Engine.Frame writes it:
 * {"protocol":1,"type":"pose","sequence":n,"elapsedMs":e,"unixMs":u,"mode":m,"build":b,"space":s,
 *  "mapEnum":1,"layer":null,"calibrated":false,"available":a,"foreground":f,"reason":r,
 *  "position":{"x","y","z"}|null,"forward":{"x","y","z"}|null,"client":{"x","y","width","height","dpi"}|null}
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using ExpeditionMapHost;

namespace ExpeditionMapOverlay
{
    internal static class Wire
    {
        /// <summary>
        /// The 16 KiB serializer cap matches the length check in ParsePose, which runs first, so an
        /// oversized frame fails there with a FormatException rather than inside the serializer.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
        /// <summary>
        /// ParsePose needs exactly these 17 members: it checks the count and then looks up each
        /// name, so an extra, missing or misspelt key fails the frame.
        /// </summary>
        static readonly string[] PoseKeys = { "protocol", "type", "sequence", "elapsedMs", "unixMs", "mode", "build", "space", "mapEnum", "layer", "calibrated", "available", "foreground", "reason", "position", "forward", "client" };
        /// <summary>
        /// The reason becomes the exception message, for example "json-missing-x" or
        /// "json-integer-sequence".
        /// </summary>
        static void Need(bool ok, string reason) { if (!ok) throw new FormatException(reason); }
        internal static Dictionary<string, object> Object(object value)
        {
            // The serializer decodes a JSON object as Dictionary<string, object>, so an array, a
            // scalar or null fails here with "json-object".
            var data = value as Dictionary<string, object>;
            Need(data != null, "json-object");
            return data;
        }
        internal static object Required(Dictionary<string, object> data, string key)
        {
            object value;
            Need(data.TryGetValue(key, out value), "json-missing-" + key);
            return value;
        }
        internal static string Text(Dictionary<string, object> data, string key, bool nullable)
        {
            object value = Required(data, key);
            // Null passes only when nullable is true, and the cast then returns null; a number or
            // a boolean always fails.
            Need(value is string || (nullable && value == null), "json-text-" + key);
            return (string)value;
        }
        internal static double Number(Dictionary<string, object> data, string key)
        {
            object value = Required(data, key);
            // These four types are the numeric forms the serializer produces; a boolean or a
            // string fails before any conversion.
            Need(value is int || value is long || value is decimal || value is double, "json-number-" + key);
            double number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            Need(Policy.Finite(number), "json-number-" + key);
            return number;
        }
        internal static long Integer(Dictionary<string, object> data, string key, long minimum, long maximum)
        {
            object value = Required(data, key);
            // Only int or long passes, so a value decoded as decimal or double fails even when it
            // is whole. Both bounds are inclusive: the range 1 to 1 accepts only 1.
            Need(value is int || value is long, "json-integer-" + key);
            long number = Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
            Need(number >= minimum && number <= maximum, "json-integer-" + key);
            return number;
        }
        internal static bool Boolean(Dictionary<string, object> data, string key)
        {
            object value = Required(data, key);
            Need(value is bool, "json-boolean-" + key);
            return (bool)value;
        }
        static V3 Vector(object raw)
        {
            var o = Object(raw);
            // The count of three, together with the three lookups, means a vector needs exactly x,
            // y and z; {"x","y","w"} fails with "json-missing-z".
            Need(o.Count == 3, "json-vector");
            return new V3 { X = Number(o, "x"), Y = Number(o, "y"), Z = Number(o, "z") };
        }
        /// <summary>
        /// Checks every member of a pose frame and that it belongs to the given map's build and
        /// space and was captured no later than now. An available pose carries a position, a
        /// facing and no reason; an unavailable one carries a reason and neither vector.
        /// </summary>
        internal static Pose ParsePose(string json, MapData map, double now)
        {
            Need(json != null && json.Length <= 16 * 1024 && map != null, "pose-size");
            var o = Object(Json.DeserializeObject(json));
            // The count check and the lookup loop together require the member names to equal
            // PoseKeys exactly, before any value is read.
            Need(o.Count == PoseKeys.Length, "pose-fields");
            foreach (string key in PoseKeys) Required(o, key);
            // The value is discarded; the call only rejects any protocol other than 1.
            Integer(o, "protocol", 1, 1);
            Need(Text(o, "type", false) == "pose", "pose-type");
            var pose = new Pose
            {
                Sequence = Integer(o, "sequence", 0, int.MaxValue), ElapsedMs = Number(o, "elapsedMs"), UnixMs = Number(o, "unixMs"),
                Mode = Text(o, "mode", false), Build = Text(o, "build", false), Space = Text(o, "space", false), Layer = Text(o, "layer", true),
                MapEnum = (int)Integer(o, "mapEnum", -1, 1024), Calibrated = Boolean(o, "calibrated"), Available = Boolean(o, "available"), Foreground = Boolean(o, "foreground")
            };
            // Build and space are compared by ordinal equality, so a pose from another map fails
            // even when it is otherwise valid.
            Need(pose.Build == map.Build && pose.Space == map.Space, "pose-map-identity");
            // now must be on the same scale as UnixMs; a frame stamped even 1 ms after now fails
            // with "pose-time".
            Need(pose.ElapsedMs >= 0 && pose.UnixMs >= 0 && Policy.Finite(now) && pose.UnixMs <= now, "pose-time");
            string reason = Text(o, "reason", true);
            if (pose.Available)
            {
                // Indexing o directly cannot throw, because every key was confirmed present above;
                // a null position or facing fails here rather than inside Vector.
                Need(reason == null && o["position"] != null && o["forward"] != null, "pose-available-fields");
                pose.Position = Vector(o["position"]); pose.Forward = Vector(o["forward"]);
            }
            else Need(reason != null && o["position"] == null && o["forward"] == null, "pose-unavailable-fields");
            // A null client leaves Pose.Client unset instead of failing the frame.
            if (o["client"] != null)
            {
                var c = Object(o["client"]);
                // Five members, together with the five lookups below, mean exactly x, y, width,
                // height and dpi; width, height and dpi may be zero.
                Need(c.Count == 5, "pose-client");
                pose.Client = new ClientRect { X = (int)Integer(c, "x", -65536, 65536), Y = (int)Integer(c, "y", -65536, 65536), Width = (int)Integer(c, "width", 0, 65536), Height = (int)Integer(c, "height", 0, 65536), Dpi = (int)Integer(c, "dpi", 0, 65536) };
            }
            return pose;
        }
    }
}
