/*
 * Collects a device's Cortex status. Probe adds a Device row, passes the same CortexStatus to the
 * Linux or Windows probe, then appends a web row from an HTTP request made by this machine. The
 * platform probes set Installed, add rows and set LogTail, and the web row's health reads
 * Installed, so they must run first; other OS values get only the device and web rows. Linux facts
 * come from one script that echoes KEY=value lines, parsed by ParseKeyValues and read through Get;
 * Windows runs one command per fact.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CortexManager
{
    /// <summary>
    /// Builds the read-only report shown on the Status tab. Everything is a live probe of the device
    /// itself (systemctl/dpkg over SSH, schtasks/netsh/tasklist on Windows), plus one unauthenticated
    /// HTTP read of /status.
    ///
    /// Probes never write.
    /// </summary>
    public static class StatusProbe
    {
        /// <summary>
        /// Windows install folder, used in the existence check, the pbkdf2 count and the log
        /// search.
        /// </summary>
        private const string WindowsDir = @"C:\ProgramData\Cortex";
        private const string TaskName = "Cortex Server";

        /// <summary>
        /// Rows come out in a fixed order: Device, then platform rows, then web interface.
        /// </summary>
        public static CortexStatus Probe(DeviceSession session, int port)
        {
            CortexStatus result = new CortexStatus();

            // Architecture is appended only when non-empty, after two spaces: description "Pi" and
            // architecture "arm64" give "Pi  (arm64)".
            result.Rows.Add(new StatusRow("Device", session.OS.ToString(),
                session.Description + (session.Architecture.Length > 0 ? "  (" + session.Architecture + ")" : ""),
                Health.Neutral));

            if (session.OS == DeviceOS.Linux)
                ProbeLinux(session, result);
            else if (session.OS == DeviceOS.Windows)
                ProbeWindows(session, result);

            // The shown URL is the site root, while ProbeHttp requests /status on the same host
            // and port.
            string url = "http://" + session.Host + ":" + port + "/";
            string http = ProbeHttp(session.Host, port);
            result.WebOnline = http == "online";
            // An unreachable web UI is Bad only when an install was found; without one it is
            // Neutral.
            result.Rows.Add(new StatusRow("Web interface (from this PC)", http, url,
                result.WebOnline ? Health.Good : (result.Installed ? Health.Bad : Health.Neutral)));

            return result;
        }

        // -------------------------------------------------------------------------------- Linux

        private static void ProbeLinux(DeviceSession s, CortexStatus status)
        {
            string dir = s.LinuxInstallDir;

            // One round trip for all the key=value facts.
            StringBuilder script = new StringBuilder();
            // -x requires main to exist and be executable; the answer is yes or no.
            script.Append("echo INSTALLED=$([ -x " + dir + "/main ] && echo yes || echo no); ");
            // Empty when cortex is not a dpkg package; that case is reported as a source build.
            script.Append("echo VERSION=$(dpkg-query -W -f='${Version}' cortex 2>/dev/null); ");
            // Each unit yields a pair such as UNIT_cortex=active/enabled, which AddUnit splits.
            script.Append("for u in cortex cortex-btattach cortex-bt-agent bluetooth; do echo UNIT_$u=$(systemctl is-active $u.service 2>/dev/null)/$(systemctl is-enabled $u.service 2>/dev/null); done; ");
            script.Append("echo SINCE=$(systemctl show cortex.service -p ActiveEnterTimestamp --value 2>/dev/null); ");
            script.Append("echo RESTARTS=$(systemctl show cortex.service -p NRestarts --value 2>/dev/null); ");
            script.Append("echo UPTIME=$(uptime -p 2>/dev/null); ");
            // Counts adapter lines reporting UP RUNNING; a count of 0 is shown as down.
            script.Append("echo HCI=$(hciconfig 2>/dev/null | grep -c 'UP RUNNING'); ");
            // sudo -n never prompts, so without passwordless sudo the grep prints nothing and
            // "unknown" is echoed instead of hanging the session. A count of 0 is passed on.
            script.Append("echo CONFIGURED=$(sudo -n grep -c pbkdf2 " + dir + "/auth.json 2>/dev/null | grep . || echo unknown); ");
            // Takes local ports from ss, or from netstat if ss fails, sorts them numerically
            // without duplicates and joins them with commas: ":22 " and ":8080 " give "22,8080,",
            // and the trailing comma is trimmed later.
            script.Append("echo LISTEN=$( (ss -ltn 2>/dev/null || netstat -ltn 2>/dev/null) | grep -oE ':[0-9]+ ' | tr -d ': ' | sort -un | tr '\\n' ',' )");

            // The whole script is one command, so every fact comes back in a single output of
            // KEY=value lines.
            CommandResult probe = s.Run(script.ToString());
            Dictionary<string, string> values = ParseKeyValues(probe.Output);

            // When main is missing, only the Cortex and uptime rows are added and LogTail is not
            // set.
            status.Installed = Get(values, "INSTALLED") == "yes";
            if (!status.Installed)
            {
                status.Rows.Add(new StatusRow("Cortex", "not installed",
                    "no main found (checked the cortex.service unit, " + dir + " and $HOME/CortexC)",
                    Health.Warn));
                status.Rows.Add(new StatusRow("Uptime", Get(values, "UPTIME"), "", Health.Neutral));
                return;
            }

            string version = Get(values, "VERSION");
            // An empty VERSION means the package query found nothing, so the install counts as a
            // source build.
            status.Rows.Add(new StatusRow("Cortex package", version.Length > 0 ? "version " + version : "source build (not via dpkg)",
                dir, Health.Good));

            // Only cortex.service is essential: missing, inactive or failed makes its row Bad,
            // while the support units get Warn.
            AddUnit(status, values, "cortex", "Cortex server (cortex.service)", true);
            AddUnit(status, values, "cortex-btattach", "Bluetooth HCI attach (cortex-btattach.service)", false);
            AddUnit(status, values, "cortex-bt-agent", "Bluetooth pairing agent (cortex-bt-agent.service)", false);
            AddUnit(status, values, "bluetooth", "BlueZ (bluetooth.service)", false);

            string hci = Get(values, "HCI");
            // "0" means no adapter is up (Warn); any other count reads as up, and an empty value
            // as unknown.
            status.Rows.Add(new StatusRow("Bluetooth adapter", hci == "0" ? "down" : (hci.Length > 0 ? "up" : "unknown"),
                "", hci == "0" ? Health.Warn : Health.Neutral));

            string since = Get(values, "SINCE");
            string restarts = Get(values, "RESTARTS");
            // NRestarts "3" gives the detail "restarted 3 time(s) by systemd" with Warn; empty or
            // "0" stays Neutral.
            bool restarted = restarts.Length > 0 && restarts != "0";
            status.Rows.Add(new StatusRow("Running since", since.Length > 0 ? since : "-",
                restarted ? "restarted " + restarts + " time(s) by systemd" : "",
                restarted ? Health.Warn : Health.Neutral));

            status.Rows.Add(new StatusRow("Device uptime", Get(values, "UPTIME"), "", Health.Neutral));
            status.Rows.Add(new StatusRow("Listening TCP ports", Get(values, "LISTEN").TrimEnd(','), "", Health.Neutral));

            // An empty value is treated like "unknown", since no count could be read.
            string configured = Get(values, "CONFIGURED");
            if (configured == "unknown" || configured.Length == 0)
            {
                status.Rows.Add(new StatusRow("Admin account", "unknown",
                    "auth.json is root-only; run Install or Apply settings to check", Health.Neutral));
            }
            else if (configured == "0")
            {
                status.Rows.Add(new StatusRow("Admin account", "NO PASSWORD SET",
                    "the web UI accepts any password - apply the Settings tab", Health.Bad));
            }
            else
            {
                status.Rows.Add(new StatusRow("Admin account", "password set", "", Health.Good));
            }

            // The tail goes last and unparsed: it is for a human reading the Status tab, not for a column.
            CommandResult log = s.Run("(sudo -n journalctl -u cortex.service -n 40 --no-pager -o short-iso 2>/dev/null "
                + "|| journalctl -u cortex.service -n 40 --no-pager -o short-iso 2>&1)");
            status.LogTail = log.Output;
        }

        /// <summary>
        /// Splits the echoed active/enabled pair at the first '/'; with no slash the whole value is
        /// the state, and an empty state becomes "not found".
        /// </summary>
        private static void AddUnit(CortexStatus status, Dictionary<string, string> v, string unit, string label, bool essential)
        {
            string combined = Get(v, "UNIT_" + unit);
            string active = combined;
            string enabled = "";
            int slash = combined.IndexOf('/');
            if (slash >= 0)
            {
                active = combined.Substring(0, slash);
                enabled = combined.Substring(slash + 1);
            }
            if (active.Length == 0) active = "not found";

            // Example: cortex with "failed/enabled" gives the row "failed", the detail "autostart:
            // enabled" and Bad; an unlisted state such as "activating" is Warn.
            Health health;
            if (active == "active") health = Health.Good;
            else if (active == "not found" || active == "inactive" || active == "failed") health = essential ? Health.Bad : Health.Warn;
            else health = Health.Warn;

            string detail = enabled.Length > 0 ? "autostart: " + enabled : "";
            status.Rows.Add(new StatusRow(label, active, detail, health));
        }

        // -------------------------------------------------------------------------------- Windows

        private static void ProbeWindows(DeviceSession s, CortexStatus status)
        {
            CommandResult installed = s.Run("if exist \"" + WindowsDir + "\\main.exe\" (echo yes) else (echo no)");
            status.Installed = installed.Output.Trim() == "yes";
            if (!status.Installed)
            {
                // When main.exe is absent the Windows probe stops here, adding no further rows and
                // no log tail.
                status.Rows.Add(new StatusRow("Cortex", "not installed", @"no C:\ProgramData\Cortex\main.exe on the device", Health.Warn));
                return;
            }
            status.Rows.Add(new StatusRow("Cortex", "installed", WindowsDir, Health.Good));

            // A failing query means the task is not registered; the row is then Bad.
            CommandResult task = s.Run("schtasks /Query /TN \"" + TaskName + "\" /FO LIST");
            if (!task.Ok)
            {
                status.Rows.Add(new StatusRow("Autostart task (" + TaskName + ")", "missing", "the server will not start at boot", Health.Bad));
            }
            else
            {
                // The first Status value, e.g. Ready, becomes the state; with no Status line the
                // state is "registered", and either way the row is Good.
                Match m = Regex.Match(task.Output, @"Status:\s*(\S+)");
                string state = m.Success ? m.Groups[1].Value : "registered";
                status.Rows.Add(new StatusRow("Autostart task (" + TaskName + ")", state, "", Health.Good));
            }

            // The word "main.exe" only appears in a real row of tasklist's output.
            CommandResult proc = s.Run("tasklist /FI \"IMAGENAME eq main.exe\" /NH");
            bool running = proc.Output.IndexOf("main.exe", StringComparison.OrdinalIgnoreCase) >= 0;
            status.Rows.Add(new StatusRow("Cortex server (main.exe)", running ? "running" : "not running", "",
                running ? Health.Good : Health.Bad));

            CommandResult fw = s.Run("netsh advfirewall firewall show rule name=\"Cortex Server\"");
            // Needs both success and "Enabled: Yes" in the rule listing; either missing counts as
            // no rule.
            bool fwPresent = fw.Ok && Regex.IsMatch(fw.Output, @"Enabled:\s*Yes", RegexOptions.IgnoreCase);
            status.Rows.Add(new StatusRow("Firewall rule", fwPresent ? "present" : "missing",
                fwPresent ? "" : "other machines cannot reach the web UI",
                fwPresent ? Health.Good : Health.Warn));

            // Input is redirected instead of naming the file, so find prints a bare count that
            // int.TryParse can read.
            CommandResult auth = s.Run("find /c \"pbkdf2\" < \"" + WindowsDir + "\\auth.json\"");
            int pbkdf2Lines;
            // find /c prints a count of matching lines and fails when it is 0; non-numeric output,
            // such as a read failure, gives "unknown".
            if (!int.TryParse(auth.Output.Trim(), out pbkdf2Lines))
            {
                status.Rows.Add(new StatusRow("Admin account", "unknown", "", Health.Neutral));
            }
            else if (pbkdf2Lines == 0)
            {
                status.Rows.Add(new StatusRow("Admin account", "NO PASSWORD SET",
                    "the web UI accepts any password - apply the Settings tab", Health.Bad));
            }
            else
            {
                status.Rows.Add(new StatusRow("Admin account", "password set", "", Health.Good));
            }

            // Formats the time since boot as days, hours and minutes, e.g. "3d 4h 5m"; the row is
            // left out if the command fails.
            CommandResult uptime = s.Run("powershell -NoProfile -Command \"(Get-Date) - (Get-CimInstance Win32_OperatingSystem).LastBootUpTime | ForEach-Object { '{0}d {1}h {2}m' -f $_.Days, $_.Hours, $_.Minutes }\"");
            if (uptime.Ok)
                status.Rows.Add(new StatusRow("Device uptime", uptime.Output.Trim(), "", Health.Neutral));

            // Reads the tail of the newest log file.
            CommandResult log = s.Run("powershell -NoProfile -Command \"Get-ChildItem '" + WindowsDir + "\\Logs' -Filter *.log -Recurse -ErrorAction SilentlyContinue"
                + " | Sort-Object LastWriteTime -Descending | Select-Object -First 1 | ForEach-Object { Get-Content $_.FullName -Tail 40 }\"");
            // The search silences errors, so a missing Logs folder yields empty output.
            status.LogTail = log.Output;
        }

        // -------------------------------------------------------------------------------- Shared

        private static string ProbeHttp(string host, int port)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + host + ":" + port + "/status");
                // Timeout bounds getting the response and ReadWriteTimeout the body read, 4000 ms
                // each.
                request.Timeout = 4000;
                request.ReadWriteTimeout = 4000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    // A real Cortex answers with this string; anything else on the port is a different
                    // device even if it also speaks HTTP.
                    return body.IndexOf("Cortex server online", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "online" : "answered, but not Cortex";
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws for error statuses but keeps the response: a 404 reply
                // becomes "HTTP 404", and the response is disposed.
                HttpWebResponse error = ex.Response as HttpWebResponse;
                if (error != null) using (error) return "HTTP " + (int)error.StatusCode;
                return "unreachable";
            }
            catch
            {
                // Any other exception, such as a host that does not form a valid URI, is also
                // reported as unreachable.
                return "unreachable";
            }
        }

        /// <summary>
        /// Trimming also drops a trailing carriage return; the key ends at the first '=', so values
        /// may contain '='. Lines with no key are skipped, later duplicates win, and "SINCE="
        /// stores an empty value.
        /// </summary>
        private static Dictionary<string, string> ParseKeyValues(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.Trim();
                int eq = trimmed.IndexOf('=');
                if (eq > 0) result[trimmed.Substring(0, eq)] = trimmed.Substring(eq + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// Missing keys read as "", so callers test Length or compare strings without null checks.
        /// </summary>
        private static string Get(Dictionary<string, string> v, string key)
        {
            string value;
            return v.TryGetValue(key, out value) ? value : "";
        }
    }
}
