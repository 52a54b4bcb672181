/*
 * Installs, provisions, backs up, restores and uninstalls Cortex on a remote device through a
 * DeviceSession, with one set of commands for Linux and another for Windows. On Linux each step
 * goes through Sh, which sends a command to the session's shell and waits on it with Await, so a
 * cancellation interrupts the device instead of leaving a command running. Every Linux method
 * calls OpenShell before its first Sh. Windows steps go through session.Run or RunStreaming as cmd
 * command lines, and InstallWindows hands both install and provisioning to an uploaded PowerShell
 * script. Failures the caller must see are thrown as InstallException, while most side commands
 * end in "|| true" so they cannot fail a run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CortexManager {

public sealed class Installer {
    /// <summary>
    /// Install location on Windows devices; every Windows command line quotes it, and a purge
    /// uninstall removes it whole.
    /// </summary>
    public const string WindowsDir = @"C:\ProgramData\Cortex";
    /// <summary>
    /// Scheduled task name that schtasks uses to stop, start and delete the server.
    /// </summary>
    public const string TaskName = "Cortex Server";

    private readonly DeviceSession session;
    private readonly ILog log;

    /// <summary>
    /// Read from the session on every use, never cached here, so a read after ForgetInstallDir goes
    /// back to the session.
    /// </summary>
    private string LinuxDir { get { return session.LinuxInstallDir; } }

    public Installer(DeviceSession session, ILog log) {
        this.session = session;
        this.log = log;
    }

    // The units Cortex ships, as one argument for systemctl.
    private const string CortexUnits =
        "cortex.service cortex-bt-agent.service cortex-btattach.service";

    // Every sudo line carries a custom prompt so the password request is
    // recognisable, and -S is NOT passed: sudo reads the password from its
    // own tty.
    private const string Sudo = "sudo -p '__SUDO__' ";

    public void InstallLinux(string debPath, ProvisionSettings settings, bool purgeFirst,
                             CancellationToken ct) {
        session.OpenShell(log);
        string debName = Path.GetFileName(debPath);
        log.Info("Checking the device architecture");

        // Refuse the wrong architecture before copying anything.
        CommandResult archResult = Sh("dpkg --print-architecture", ct);
        // An empty reply also counts as failure, since the architecture is compared against it
        // below.
        if (!archResult.Ok || archResult.Output.Length == 0) {
            throw new InstallException("dpkg is not available on the device - is it Debian based?");
        }
        // Takes the architecture from the Debian file name, e.g. "cortex_1.4_arm64.deb" gives
        // "arm64"; a name without that pattern yields null and skips the check.
        Match m = Regex.Match(debName, "_([^_]+)\\.deb$");
        string fileArch = m.Success ? m.Groups[1].Value : null;
        // Packages marked "all" are architecture-independent and pass on any device.
        if (fileArch != null && fileArch != "all" && fileArch != archResult.Output) {
            throw new InstallException(string.Format(
                "{0} is built for {1} but the device is {2}. Build the .deb with --arch {2}.",
                debName, fileArch, archResult.Output));
        }
        log.Write(string.Format("  device is {0}, {1} matches\n", archResult.Output, debName));

        if (purgeFirst) {
            log.Warn("Removing the existing install first, including Logs, Exports and auth.json");
            // The discarded stderr and "|| true" make this a harmless no-op when nothing is
            // installed.
            Sh(Sudo + "dpkg --purge cortex 2>/dev/null || true", ct);
        }

        // The package is staged in /tmp and deleted again right after dpkg runs, whether or not
        // dpkg succeeded.
        UploadWithProgress(debPath, "/tmp/" + debName, ct);

        // dpkg -i leaves an unconfigured package behind when its dependency
        // check fails, so apt-get -f install finishes the job.
        log.Info("Installing the package (sudo may ask for the device password)");
        // ShellQuote protects the file name, which comes from the local path and may hold spaces
        // or quotes.
        string remoteDeb = ShellQuote("/tmp/" + debName);
        // r carries the status of the last command run: dpkg's when it succeeds, otherwise
        // apt-get's, so a failed dpkg that apt-get then repairs still counts as success.
        CommandResult r = Sh(Sudo + "env DEBIAN_FRONTEND=noninteractive dpkg -i " + remoteDeb
                             + " || " + Sudo + "env DEBIAN_FRONTEND=noninteractive"
                             + " apt-get -y -f install", ct);
        Sh("rm -f " + remoteDeb, ct);
        if (!r.Ok) {
            throw new InstallException("dpkg reported an error (see the terminal above)");
        }

        // Runs before ProvisionLinux, which builds its command from LinuxDir.
        session.ForgetInstallDir();
        ConfigureRadios(ct);
        // Null settings, or settings with nothing set, take the restart-only path.
        if (settings != null && settings.HasAnything) {
            ProvisionLinux(settings, ct);
        } else {
            // A package upgrade does not restart a running main, so do it
            // rather than leaving the old binary in memory.
            log.Info("Leaving the account and configuration as they were");
            Sh(Sudo + "systemctl restart cortex.service", ct);
        }
        log.Info("Install finished");
    }

    public void ConfigureRadios(CancellationToken ct) {
        session.OpenShell(log);
        log.Info("Setting up the Bluetooth server");
        // rfkill exits non-zero when there is nothing to unblock.
        Sh(Sudo + "rfkill unblock bluetooth >/dev/null 2>&1 || true", ct);
        Sh(Sudo + "systemctl enable --now bluetooth.service >/dev/null 2>&1 || true", ct);

        // Re-run rather than only enable: on upgrade the services are already
        // enabled, and --now alone is what picks up a reinstalled unit file
        // without a reboot.
        Sh(Sudo + "systemctl enable --now cortex-btattach.service cortex-bt-agent.service >/dev/null 2>&1 || true", ct);
        // Lists the adapter names on one line; an empty result leads to the warning below.
        CommandResult hci = Sh("ls /sys/class/bluetooth 2>/dev/null | tr '\\n' ' '", ct);
        if (hci.Output.Length > 0) {
            log.Write("  adapters: " + hci.Output + "\n");
        } else {
            log.Warn("No Bluetooth adapter is visible - check: journalctl -u cortex-btattach");
        }

        // A missing network manager is a reason to say so, not a reason to
        // skip the Bluetooth half that never needed it.
        log.Info("Setting up the Wi-Fi server");
        // ShOk is true only on exit status 0, so this tests whether nmcli is on the PATH;
        // returning here skips Wi-Fi and the hotspot but keeps the Bluetooth setup already done.
        if (!ShOk("command -v nmcli >/dev/null 2>&1", ct)) {
            log.Warn("NetworkManager is not installed, so neither Wi-Fi nor the hotspot can be driven");
            return;
        }
        Sh(Sudo + "rfkill unblock wifi >/dev/null 2>&1 || true", ct);
        Sh(Sudo + "systemctl enable --now NetworkManager.service >/dev/null 2>&1 || true", ct);
        Sh(Sudo + "nmcli radio wifi on >/dev/null 2>&1 || true", ct);

        // Terse nmcli output is colon-separated DEVICE:TYPE:STATE; grep keeps Wi-Fi rows and cut
        // keeps name and state, e.g. "wlan0:wifi:connected" becomes "wlan0:connected".
        CommandResult wifi = Sh(
            "nmcli -t -f DEVICE,TYPE,STATE device status 2>/dev/null | grep ':wifi:' | cut -d: -f1,3 | tr '\\n' ' '",
            ct);
        if (wifi.Output.Length == 0) {
            log.Warn("No Wi-Fi adapter on this device - the hotspot has nothing to run on");
            return;
        }
        log.Write("  wireless: " + wifi.Output + "\n");

        // The access point needs dnsmasq-base to hand out leases and iptables
        // to masquerade.
        log.Info("Setting up the Wi-Fi hotspot");
        string[] needed = new string[] { "dnsmasq-base", "iptables" };
        foreach (string pkg in needed) {
            // dpkg-query prints a status such as "install ok installed"; only that wording counts
            // as present, so a package that is removed but still configured gets installed.
            bool has = ShOk("dpkg-query -W -f='${Status}' " + pkg
                            + " 2>/dev/null | grep -q 'ok installed'", ct);
            if (!has) {
                log.Write("  installing " + pkg + "\n");
                Sh(Sudo + "env DEBIAN_FRONTEND=noninteractive apt-get install -y " + pkg, ct);
            }
        }
        // An adapter without AP mode brings the hotspot up and tears it down
        // again a moment later - say so before the user waits for nothing.
        if (ShOk("command -v iw >/dev/null 2>&1", ct)
                && !ShOk("iw list 2>/dev/null | grep -q '[*] AP$'", ct)) {
            // Reached only when iw exists and its list has no "* AP" supported-mode line; when iw
            // is missing the check is skipped without a warning.
            log.Warn("The Wi-Fi adapter does not report AP mode - the hotspot is unlikely to start");
        }
        log.Write("  ready - start the hotspot from the Cortex web UI\n");
    }

    public void ProvisionLinux(ProvisionSettings settings, CancellationToken ct) {
        session.OpenShell(log);
        log.Info("Writing the configuration");

        // Running sudo once up front settles any sudo password prompt before main starts, so the
        // admin password written below reaches main's prompt rather than sudo's.
        if (settings.HasAdmin) {
            Sh(Sudo + "true", ct);
        }

        // QuoteShell is the quoting rule applied to each value; its rules live in
        // ProvisionSettings.
        string args = settings.ToArguments(ProvisionSettings.QuoteShell);
        // Started without waiting so that the password can be typed into the running command.
        Task<CommandResult> run = session.ShellRun(
            Sudo + LinuxDir + "/main --provision --work-dir " + LinuxDir + " " + args);

        if (settings.HasAdmin) {
            // The half-second pause gives main time to reach its prompt before the password line
            // is sent.
            Thread.Sleep(500);
            session.ShellWrite(settings.AdminPassword + "\n");
        }

        CommandResult r = Await(run, ct);
        if (!r.Ok) {
            throw new InstallException("main --provision failed (see the terminal above)");
        }
        log.Info("Restarting cortex.service so the new settings take effect");
        Sh(Sudo + "systemctl restart cortex.service", ct);
    }

    /// <summary>
    /// The "-" target makes main print the bundle; ExtractJson then cuts it out of the captured
    /// output, so any text around the JSON is dropped.
    /// </summary>
    public string ExportBundle(CancellationToken ct) {
        if (session.OS == DeviceOS.Linux) {
            session.OpenShell(log);
            CommandResult r = Sh(Sudo + LinuxDir + "/main --export-bundle - --work-dir " + LinuxDir, ct);
            if (!r.Ok) {
                throw new InstallException("main --export-bundle failed (see the terminal above)");
            }
            return ExtractJson(r.Output);
        }

        // The Windows branch captures output with session.Run and puts its error text into the
        // exception.
        CommandResult rr =
            session.Run("\"" + WindowsDir + "\\main.exe\" --export-bundle - --work-dir \"" + WindowsDir + "\"");
        if (!rr.Ok) {
            throw new InstallException("main.exe --export-bundle failed: " + rr.Error);
        }
        return ExtractJson(rr.Output);
    }

    public void ImportBundle(string json, CancellationToken ct) {
        if (session.OS == DeviceOS.Linux) {
            session.OpenShell(log);
            // The bundle goes through a local temp file because Upload copies files;
            // UTF8Encoding(false) writes no byte-order mark ahead of the opening brace.
            string local = Path.GetTempFileName();
            try {
                File.WriteAllText(local, json, new UTF8Encoding(false));
                log.Info("Copying the bundle to the device");
                session.Upload(local, "/tmp/.cortex-bundle.json", null);
            } finally {
                // A failed delete of the local temp file is ignored so it cannot replace an upload
                // error.
                try { File.Delete(local); } catch { }
            }

            log.Info("Applying the bundle");
            // The staging copy is deleted whatever the import's result, and
            // the import's exit code is kept.
            CommandResult r = Sh(Sudo + LinuxDir + "/main --import-bundle /tmp/.cortex-bundle.json"
                                 + " --work-dir " + LinuxDir + "; rc=$?;"
                                 + " rm -f /tmp/.cortex-bundle.json; (exit $rc)", ct);
            // The (exit $rc) subshell gives the whole line the import's status without a bare
            // exit, which would end the shell that later Sh calls run in.
            if (!r.Ok) {
                throw new InstallException("main --import-bundle failed (see the terminal above)");
            }
            log.Info("Restarting cortex.service so the new settings take effect");
            Sh(Sudo + "systemctl restart cortex.service", ct);
            return;
        }

        // Windows paths: the device's own command line, not ours.
        string remote = "C:/Windows/Temp/cortex-bundle.json";
        string localWin = Path.GetTempFileName();
        try {
            File.WriteAllText(localWin, json, new UTF8Encoding(false));
            log.Info("Copying the bundle to the device");
            session.Upload(localWin, remote, null);
        } finally {
            try { File.Delete(localWin); } catch { }
        }

        log.Info("Applying the bundle");
        // The staging copy is deleted whatever the import's result; a failed import deletes it
        // and exits with 1, so the cmd line fails.
        int rcw = session.RunStreaming(
            "(\"" + WindowsDir + "\\main.exe\" --import-bundle "
            + "\"C:\\Windows\\Temp\\cortex-bundle.json\" --work-dir \"" + WindowsDir + "\" "
            + "|| (del /Q \"C:\\Windows\\Temp\\cortex-bundle.json\" & exit 1)) & "
            + "del /Q \"C:\\Windows\\Temp\\cortex-bundle.json\"",
            null, log, ct);
        // Cancellation is checked before the exit code, so an aborted run raises
        // OperationCanceledException rather than InstallException.
        ct.ThrowIfCancellationRequested();
        if (rcw != 0) {
            throw new InstallException("main.exe --import-bundle failed with exit code " + rcw);
        }
        log.Info("Restarting the server so the new settings take effect");
        // "&" runs /Run even when /End fails, e.g. when the task was not running; the result is
        // not checked.
        session.RunStreaming(
            "schtasks /End /TN \"" + TaskName + "\" & schtasks /Run /TN \"" + TaskName + "\"",
            null, log, ct);
    }

    // The bundle is the JSON object in main's output.
    private static string ExtractJson(string output) {
        // Spans from the first '{' to the last '}', so nested objects stay whole, e.g.
        // "ok\n{"a":{}}\n" yields {"a":{}}; output with no such pair throws.
        int start = output.IndexOf('{');
        int end = output.LastIndexOf('}');
        if (start < 0 || end <= start) {
            throw new InstallException("the device did not return a bundle");
        }
        return output.Substring(start, end - start + 1);
    }

    public void UninstallLinux(bool purge, CancellationToken ct) {
        session.OpenShell(log);
        // Read once and reused for the pkill pattern and the purge search.
        string dir = LinuxDir;

        log.Info("Stopping Cortex and its Bluetooth helpers");
        Sh(Sudo + "systemctl stop " + CortexUnits + " >/dev/null 2>&1 || true", ct);
        Sh(Sudo + "systemctl disable " + CortexUnits + " >/dev/null 2>&1 || true", ct);
        // The [m] bracket still matches "main" but not the pattern text itself, so pkill does not
        // match its own command line or its shell.
        Sh(Sudo + "pkill -f '" + dir + "/[m]ain' >/dev/null 2>&1 || true", ct);

        // Compared exactly to "PKG"; any other output, NONE included, takes the direct-removal
        // branch.
        string status = Sh("dpkg-query -W -f='${Status}' cortex 2>/dev/null | grep -q 'ok installed' && echo PKG || echo NONE",
                           ct).Output;
        if (status == "PKG") {
            log.Info(purge ? "Purging the cortex package" : "Removing the cortex package");
            CommandResult r = Sh(Sudo + "env DEBIAN_FRONTEND=noninteractive dpkg "
                                 + (purge ? "--purge" : "-r") + " cortex", ct);
            if (!r.Ok) {
                throw new InstallException("dpkg failed (see the terminal above)");
            }
        } else {
            log.Info("Not installed through dpkg - removing the files directly");
        }

        // Unconditional: whatever removed the package may have left unit
        // files behind.
        log.Info("Removing any remaining service files");
        Sh(Sudo + "rm -f"
           + " /etc/systemd/system/cortex.service"
           + " /etc/systemd/system/cortex-bt-agent.service"
           + " /etc/systemd/system/cortex-btattach.service"
           + " /etc/systemd/system/*.wants/cortex.service"
           + " /etc/systemd/system/*.wants/cortex-bt-agent.service"
           + " /etc/systemd/system/*.wants/cortex-btattach.service"
           + " /etc/systemd/system/bluetooth.service.d/10-cortex-compat.conf"
           + " /usr/local/sbin/cortex-bt-up /usr/local/sbin/cortex-bt-agent", ct);
        // rmdir removes the drop-in directory only when it is empty, and its failure is ignored.
        Sh(Sudo + "rmdir /etc/systemd/system/bluetooth.service.d 2>/dev/null || true", ct);
        // daemon-reload makes systemd drop the deleted unit files, and reset-failed clears any
        // failed state kept for them.
        Sh(Sudo + "systemctl daemon-reload", ct);
        Sh(Sudo + "systemctl reset-failed " + CortexUnits + " >/dev/null 2>&1 || true", ct);

        if (purge) {
            // Only on purge; each directory returned has already passed SafeToDelete before rm -rf
            // sees it.
            List<string> dirs = FindCortexDirs(dir, ct);
            if (dirs.Count == 0) {
                log.Info("Nothing left to delete");
            }
            foreach (string d in dirs) {
                log.Warn("Deleting " + d);
                Sh(Sudo + "rm -rf \"" + d + "\"", ct);
            }
        }

        log.Warn("Rebooting the device");
        // The reboot runs detached after a 3-second sleep, so this command returns and the shell
        // can be closed before the device goes down.
        Sh(Sudo + "sh -c 'nohup sh -c \"sleep 3; systemctl reboot || reboot\" >/dev/null 2>&1 &'", ct);
        session.CloseShell();
        session.ForgetInstallDir();
        log.Info("Uninstall finished - the device is rebooting, so the connection will drop");
    }

    // Reviewed with `rm -rf` in mind: absolute paths only, no .., and only
    // alphanumerics plus / . _ and -. Anything that does not name cortex or
    // vcpkg is refused.
    private static bool SafeToDelete(string d) {
        // Examples: "/opt/cortex" passes; "/tmp" is too short; "/home/u/My Cortex" fails on the
        // space; "/home/u/.cache/vcpkg" passes by its suffix alone. The empty check comes first so
        // d[0] is never read on "".
        if (string.IsNullOrEmpty(d) || d[0] != '/' || d.Length < 8) {
            return false;
        }
        if (d.Contains("..")) {
            return false;
        }
        foreach (char c in d) {
            bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                      (c >= '0' && c <= '9') || c == '/' || c == '.' || c == '_' || c == '-';
            if (!ok) {
                return false;
            }
        }
        return d.IndexOf("cortex", StringComparison.OrdinalIgnoreCase) >= 0 ||
               d.EndsWith("/.cache/vcpkg", StringComparison.Ordinal);
    }

    // The install dir, its build tree and the Cortex trees in each home,
    // plus each home's ~/.cache/vcpkg. Every candidate is screened by
    // SafeToDelete before the caller is allowed to delete it.
    private List<string> FindCortexDirs(string dir, CancellationToken ct) {
        List<string> dirs = new List<string>();
        // Candidates are the current dir, the package default and the build dir beside the current
        // one; when dir equals the default it is added once.
        string[] auto = new string[] { dir, DeviceSession.DefaultLinuxDir, dir + "-build" };
        foreach (string a in auto) {
            if (SafeToDelete(a) && !dirs.Contains(a)) {
                dirs.Add(a);
            }
        }

        // Home dirs from passwd plus a few fixed roots are deduplicated by sort -u, and each
        // existing child with a listed name is printed on its own line; the trailing true keeps
        // the status at zero even when the last test fails.
        CommandResult r = Sh("{ getent passwd 2>/dev/null | cut -d: -f6;"
            + " printf '%s\\n' /root /opt /srv \"$HOME\"; } | sort -u"
            + " | while IFS= read -r h; do [ -n \"$h\" ] && [ -d \"$h\" ] || continue;"
            + " for n in CortexC CortexC-build cortex-build cortex-bundle cortex-tools .cache/vcpkg;"
            + " do [ -e \"$h/$n\" ] && printf '%s\\n' \"$h/$n\"; done; done; true", ct);
        // Trim drops stray carriage returns and spaces; the empty string after the final newline
        // fails SafeToDelete.
        foreach (string line in r.Output.Split('\n')) {
            string d = line.Trim();
            if (SafeToDelete(d) && !dirs.Contains(d)) {
                dirs.Add(d);
            }
        }
        return dirs;
    }

    public void InstallWindows(string zipPath, string remoteScriptPath, ProvisionSettings settings,
                               int port, CancellationToken ct) {
        // remoteScriptPath is a local file that gets uploaded, checked here before the payload
        // upload starts.
        if (!File.Exists(remoteScriptPath)) {
            throw new InstallException("Install-CortexRemote.ps1 is missing next to the manager");
        }
        UploadWithProgress(zipPath, "C:/Windows/Temp/cortex-payload.zip", ct);
        log.Info("Copying the install script");
        session.Upload(remoteScriptPath, "C:/Windows/Temp/Install-CortexRemote.ps1", null);

        // InvariantCulture gives the port in the same digits whatever the manager's culture.
        string cmd = "powershell -NoProfile -ExecutionPolicy Bypass -File"
                     + " C:\\Windows\\Temp\\Install-CortexRemote.ps1 -ZipPath"
                     + " C:\\Windows\\Temp\\cortex-payload.zip -InstallDir \"" + WindowsDir + "\""
                     + " -Port " + port.ToString(CultureInfo.InvariantCulture);

        string input = null;
        // Three cases: settings with an admin password send it on standard input, settings without
        // one add -NoPassword, and no settings add -NoProvision.
        if (settings != null && settings.HasAnything) {
            // The QuoteWindows-quoted argument string is wrapped in double quotes once more to
            // travel as a single -ProvisionArgs value.
            cmd += " -ProvisionArgs \"" + settings.ToArguments(ProvisionSettings.QuoteWindows) + "\"";
            if (settings.HasAdmin) {
                input = settings.AdminPassword + "\n";
            } else {
                cmd += " -NoPassword";
            }
        } else {
            cmd += " -NoProvision";
        }

        log.Info("Running the installer on the device");
        int rc = session.RunStreaming(cmd, input, log, ct);
        ct.ThrowIfCancellationRequested();
        if (rc != 0) {
            throw new InstallException("the remote installer failed with exit code " + rc);
        }
        log.Info("Install finished");
    }

    public void ProvisionWindows(ProvisionSettings settings, CancellationToken ct) {
        log.Info("Writing the configuration");
        // The inline quoting rule removes every double quote from a value and then wraps it, e.g.
        // ab"c becomes "abc".
        string cmd = '"' + WindowsDir + "\\main.exe\" --provision --work-dir \"" + WindowsDir + "\" "
                     + settings.ToArguments(delegate(string v) { return '"' + v.Replace("\"", "") + '"'; });
        // The admin password is sent as one line on standard input; with no admin, no input is
        // sent.
        int rc = session.RunStreaming(cmd, settings.HasAdmin ? settings.AdminPassword + "\n" : null,
                                      log, ct);
        ct.ThrowIfCancellationRequested();
        if (rc != 0) {
            throw new InstallException("main.exe --provision failed with exit code " + rc);
        }
        log.Info("Restarting the server so the new settings take effect");
        session.RunStreaming(
            "schtasks /End /TN \"" + TaskName + "\" & schtasks /Run /TN \"" + TaskName + "\"",
            null, log, ct);
    }

    public void UninstallWindows(bool purge, CancellationToken ct) {
        log.Info(purge ? "Removing Cortex and deleting " + WindowsDir
                       : "Removing Cortex; Logs, Exports and auth.json are kept");
        // The parts are joined with "&", so deleting the task and the firewall rule still runs if
        // an earlier part fails, e.g. when the task is not running.
        session.RunStreaming(
            "schtasks /End /TN \"" + TaskName + "\" & schtasks /Delete /F /TN \"" + TaskName + "\" & "
            + "netsh advfirewall firewall delete rule name=\"Cortex Server\"",
            null, log, ct);
        // Without purge only the program files and the frontend-example and defaults directories
        // go, so everything else under WindowsDir stays.
        string rm = purge
            ? "rmdir /S /Q \"" + WindowsDir + "\""
            : "del /Q \"" + WindowsDir + "\\main.exe\" \"" + WindowsDir + "\\cortex-run.cmd\" & "
              + "rmdir /S /Q \"" + WindowsDir + "\\frontend-example\" \"" + WindowsDir + "\\defaults\"";
        session.RunStreaming(rm, null, log, ct);
        log.Warn("Rebooting the device");
        // The five-second delay gives this command time to return before the restart.
        session.RunStreaming("shutdown /r /t 5 /c \"Cortex uninstall\"", null, log, ct);
        log.Info("Uninstall finished - the device is rebooting, so the connection will drop");
    }

    private void UploadWithProgress(string localPath, string remotePath, CancellationToken ct) {
        // The size is shown in MB, e.g. 52,428,800 bytes prints as 50.0.
        long size = new FileInfo(localPath).Length;
        log.Info(string.Format("Copying {0} ({1:N1} MB) to the device",
                               Path.GetFileName(localPath), size / (1024.0 * 1024.0)));
        // In C# -1/10 truncates to 0, so the first progress line appears at 10% rather than 0%;
        // after that one line per ten-percent step, plus 100%.
        int lastPercent = -1;
        session.Upload(localPath, remotePath, delegate(long sent, long total) {
            // Cancellation is checked on every progress report by throwing from the callback.
            ct.ThrowIfCancellationRequested();
            // A zero total reports 0%; otherwise, e.g. 26 of 104 MB sent gives 25%.
            int percent = total > 0 ? (int)(sent * 100 / total) : 0;
            // Only ~10 lines per transfer, not one per packet.
            if (percent / 10 != lastPercent / 10 || percent == 100) {
                lastPercent = percent;
                log.Write(string.Format("  {0,3}%  {1:N1} MB\n", percent, sent / (1024.0 * 1024.0)));
            }
        });
    }

    /// <summary>
    /// Wraps in single quotes and turns each ' into '\'' (close, escaped quote, reopen), e.g. it's
    /// becomes 'it'\''s'.
    /// </summary>
    private static string ShellQuote(string value) {
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Runs on the shell opened by OpenShell and blocks until the command finishes or ct is
    /// cancelled.
    /// </summary>
    private CommandResult Sh(string command, CancellationToken ct) {
        return Await(session.ShellRun(command), ct);
    }

    private bool ShOk(string command, CancellationToken ct) {
        return Sh(command, ct).Ok;
    }

    /// <summary>
    /// Polls every 200 ms so cancellation is noticed mid-command; on cancel it interrupts the
    /// remote command, allows 3 seconds for it to end, closes the shell if it has not, and throws
    /// OperationCanceledException either way.
    /// </summary>
    private CommandResult Await(Task<CommandResult> task, CancellationToken ct) {
        while (!task.Wait(200)) {
            if (ct.IsCancellationRequested) {
                session.Interrupt();
                if (!task.Wait(3000)) {
                    session.CloseShell();
                }
                throw new OperationCanceledException();
            }
        }
        return task.Result;
    }
}

}
