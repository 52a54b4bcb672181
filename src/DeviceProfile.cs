/*
 * Turns a JSON text into an in-memory bundle. Parse requires a cortexBundle key at the root, but
 * it never reads that key's value. It then reads deviceName, settings, devices and motors, and
 * SettingInt and SettingBool read the stored settings back. Every setting value is stored as
 * invariant-culture text, so the typed helpers parse it again on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace CortexManager
{
    public sealed class DeviceProfile
    {
        public string Ip;
        public string Name;
        public string Driver;
        public string Kind;
        /// <summary>
        /// Kind is compared without regard to case, so "vfd" also counts. A missing kind was stored
        /// as "" and gives false.
        /// </summary>
        public bool IsVfd { get { return string.Equals(Kind, "VFD", StringComparison.OrdinalIgnoreCase); } }
    }

    /// <summary>
    /// A Cortex configuration bundle: the controller settings, the device profiles, and the
    /// number of motor profiles. Parsed from JSON.
    /// </summary>
    public sealed class CortexBundle
    {
        /// <summary>
        /// Keys compare without case, so if a JSON object has both "Port" and "port", only the
        /// later one is kept.
        /// </summary>
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<DeviceProfile> Devices = new List<DeviceProfile>();
        public string Raw;
        public string DeviceName;
        public int MotorProfileCount;

        /// <summary>
        /// Throws FormatException when the text is not a JSON object or lacks the cortexBundle key.
        /// A missing or wrongly typed section leaves its default: no settings, no devices, or a
        /// motor count of 0.
        /// </summary>
        public static CortexBundle Parse(string json)
        {
            var bundle = new CortexBundle { Raw = json };
            // MaxJsonLength is raised from the serializer's default, so large bundles are not
            // rejected for their size.
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("cortexBundle"))
                throw new FormatException("that file is not a Cortex bundle");

            bundle.DeviceName = Text(root, "deviceName");
            var settings = Get(root, "settings") as Dictionary<string, object>;
            if (settings != null)
                foreach (var pair in settings)
                    if (pair.Value != null)
                        bundle.Settings[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);

            var devices = Get(root, "devices") as object[];
            if (devices != null)
                foreach (var item in devices)
                {
                    var map = item as Dictionary<string, object>;
                    // An entry that is not a JSON object is skipped without an error.
                    if (map == null) continue;
                    bundle.Devices.Add(new DeviceProfile
                    {
                        Ip = Text(map, "ip"),
                        Name = Text(map, "name"),
                        Driver = Text(map, "driver"),
                        Kind = Text(map, "kind")
                    });
                }

            var motors = Get(root, "motors") as object[];
            // Only the number of entries in motors is kept; their contents are not parsed.
            bundle.MotorProfileCount = motors == null ? 0 : motors.Length;
            return bundle;
        }

        public string Setting(string key) { string v; return Settings.TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Example: "42" gives 42, while "4.2", "" or a missing key gives null.
        /// </summary>
        public int? SettingInt(string key) { int i; var v = Setting(key); return v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? (int?)i : null; }
        /// <summary>
        /// Accepts only "1", "0", or true and false in any case; "yes" gives null.
        /// </summary>
        public bool? SettingBool(string key) { var v = Setting(key); if (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)) return true; if (v == "0" || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)) return false; return null; }
        private static object Get(Dictionary<string, object> map, string key) { object v; return map.TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// A missing or null field becomes "" rather than null, so no DeviceProfile field is null
        /// after Parse.
        /// </summary>
        private static string Text(Dictionary<string, object> map, string key) { var v = Get(map, key); return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); }
    }
}
