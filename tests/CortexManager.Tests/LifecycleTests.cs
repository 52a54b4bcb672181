/*
 * Drives the package lifecycle on the device: installing from a .deb, applying settings, importing
 * a bundle, removing one saved device, and uninstalling with purge. Each step is checked through
 * exported bundles, StatusProbe rows and direct shell commands. Tests that need the package call
 * StandInDevice.EnsureInstalled first instead of relying on test order. Every installer call gets
 * a fresh three-minute Deadline token and its own TestLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CortexManager.Tests
{
    /// <summary>Install, settings, bundle and uninstall jobs against the stand-in device, through
    /// Installer, StatusProbe and CortexBundle as MainForm joins them.</summary>
    [Collection("stand-in device")]
    public class LifecycleTests
    {
        /// <summary>
        /// Polls the probe until the web server answers on the given port: 21 probes at most, 250
        /// ms apart, so about 5 s after the first try. It returns the last status either way, and
        /// callers assert on WebOnline themselves.
        /// </summary>
        private static CortexStatus ProbeUntilOnline(DeviceSession session, int port)
        {
            var status = StatusProbe.Probe(session, port);
            for (int i = 0; i < 20 && !status.WebOnline; i++)
            {
                Thread.Sleep(250);
                status = StatusProbe.Probe(session, port);
            }
            return status;
        }

        private static CortexBundle Export(DeviceSession session)
        {
            // Reads the device's current configuration by exporting a bundle over the session and
            // parsing it.
            return CortexBundle.Parse(new Installer(session, new TestLog()).ExportBundle(StandInDevice.Deadline()));
        }

        /// <summary>
        /// Bundle with two saved devices, one of kind VFD and one PLC, and one motor profile. The
        /// tests expect the IPs back in this order.
        /// </summary>
        private const string TwoDevices = "{\"cortexBundle\":1,\"devices\":["
            + "{\"ip\":\"192.0.2.10\",\"name\":\"Conveyor\",\"driver\":\"modbus\",\"kind\":\"VFD\"},"
            + "{\"ip\":\"192.0.2.11\",\"name\":\"Press\",\"driver\":\"s7\",\"kind\":\"PLC\"}],"
            + "\"motors\":[{\"name\":\"Conveyor motor\"}]}";

        [Fact]
        public void InstallSetsUpTheServer()
        {
            using (var session = StandInDevice.Connect())
            {
                var installer = new Installer(session, new TestLog());
                // Picks a Debian architecture that does not match the device: aarch64 gets amd64,
                // and anything else gets arm64.
                string wrongArch = session.Architecture == "aarch64" ? "amd64" : "arm64";
                // Not in /tmp itself: the stand-in device shares this machine's files.
                string wrongDeb = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cortex-wrong-arch")).FullName,
                    "cortex_1.0.0_" + wrongArch + ".deb");
                // Copies the real package under a file name claiming the wrong architecture.
                // InstallLinux must refuse it and leave no copy in the device's /tmp.
                File.Copy(StandInDevice.Deb, wrongDeb, true);
                Assert.Throws<InstallException>(() => installer.InstallLinux(wrongDeb, null, false, StandInDevice.Deadline()));
                Assert.False(session.Run("test -e /tmp/" + Path.GetFileName(wrongDeb)).Ok);

                var settings = new ProvisionSettings { DeviceName = "Line 7", AdminPassword = "install-password" };
                // This install passes settings, so the export should carry the device name and
                // auth.json should hold the password entry.
                installer.InstallLinux(StandInDevice.Deb, settings, true, StandInDevice.Deadline());

                Assert.True(StandInDevice.CortexInstalled(session));
                Assert.Equal("Line 7", Export(session).DeviceName);
                // grep -c counts matching lines, so the output 1 means exactly one line mentions
                // pbkdf2.
                Assert.Equal("1", StandInDevice.Sudo(session, "grep -c pbkdf2 /opt/cortex/auth.json").Output);
                var status = ProbeUntilOnline(session, 8000);
                Assert.True(status.Installed);
                Assert.Contains(status.Rows, r => r.Component == "Cortex package" && r.State == "version 1.0.0");
                Assert.Contains(status.Rows, r => r.Component == "Cortex server (cortex.service)" && r.State == "active");
                Assert.True(status.WebOnline);

                // With sudo that asks no password, the probe counts the passwords in auth.json.
                StandInDevice.Sudo(session, "sh -c \"echo '" + StandInDevice.User + " ALL=(root) NOPASSWD: /usr/bin/grep' > /etc/sudoers.d/cortex-test\"");
                // The sudoers entry is removed in finally, so a failed assertion cannot leave
                // passwordless grep in place for later tests.
                try
                {
                    Assert.Contains(StatusProbe.Probe(session, 8000).Rows, r => r.Component == "Admin account" && r.State == "password set");
                    // Deleting the pbkdf2 line must turn the Admin account row into NO PASSWORD
                    // SET.
                    StandInDevice.Sudo(session, "sed -i /pbkdf2/d /opt/cortex/auth.json");
                    Assert.Contains(StatusProbe.Probe(session, 8000).Rows, r => r.Component == "Admin account" && r.State == "NO PASSWORD SET");
                }
                finally { StandInDevice.Sudo(session, "rm -f /etc/sudoers.d/cortex-test"); }
            }
        }

        [Fact]
        public void ApplySettingsWritesThemToTheDevice()
        {
            using (var session = StandInDevice.Connect())
            {
                StandInDevice.EnsureInstalled(session);
                var installer = new Installer(session, new TestLog());
                // Only ServerPort, Logging and LogVFDs are given. logPLCs is left unset, and the
                // export must read it back as null, not false.
                installer.ProvisionLinux(new ProvisionSettings { ServerPort = 8123, Logging = true, LogVFDs = false }, StandInDevice.Deadline());

                var bundle = Export(session);
                Assert.Equal(8123, bundle.SettingInt("serverPort"));
                Assert.Equal(true, bundle.SettingBool("isLoggingEnabled"));
                Assert.Equal(false, bundle.SettingBool("logVFDs"));
                Assert.Null(bundle.SettingBool("logPLCs"));
                // The server must answer on the new port 8123, which shows the port took effect
                // and was not only stored.
                Assert.True(ProbeUntilOnline(session, 8123).WebOnline);

                // An account that does not exist on the device, with CreateUser left off, must
                // make provisioning throw InstallException.
                var unknownAccount = new ProvisionSettings { AdminUser = "nobody-here", AdminPassword = "some-password" };
                Assert.Throws<InstallException>(() => installer.ProvisionLinux(unknownAccount, StandInDevice.Deadline()));
            }
        }

        [Fact]
        public void ImportedBundleComesBackInTheExport()
        {
            using (var session = StandInDevice.Connect())
            {
                StandInDevice.EnsureInstalled(session);
                // The import must round-trip: the export lists the devices in bundle order, marks
                // kind VFD as IsVfd, and counts one motor profile.
                new Installer(session, new TestLog()).ImportBundle(TwoDevices, StandInDevice.Deadline());

                var bundle = Export(session);
                Assert.Equal(new[] { "192.0.2.10", "192.0.2.11" }, bundle.Devices.Select(d => d.Ip).ToArray());
                Assert.True(bundle.Devices[0].IsVfd);
                Assert.Equal(1, bundle.MotorProfileCount);
            }
        }

        [Fact]
        public void RemovingASavedDeviceKeepsTheOthers()
        {
            using (var session = StandInDevice.Connect())
            {
                StandInDevice.EnsureInstalled(session);
                var installer = new Installer(session, new TestLog());
                installer.ImportBundle(TwoDevices, StandInDevice.Deadline());

                // BuildRemovalBundle is a private static method on MainForm, so it is reached by
                // reflection. It is called with the exported bundle and the IP to drop, and its
                // output is imported like any other bundle.
                var build = typeof(MainForm).GetMethod("BuildRemovalBundle", BindingFlags.NonPublic | BindingFlags.Static);
                string removal = (string)build.Invoke(null, new object[] { Export(session), "192.0.2.10" });
                installer.ImportBundle(removal, StandInDevice.Deadline());

                // After the removal bundle is imported, only the second device is left.
                Assert.Equal(new[] { "192.0.2.11" }, Export(session).Devices.Select(d => d.Ip).ToArray());
            }
        }

        [Fact]
        public void UninstallWithPurgeRemovesEverythingWithoutRebootingThisMachine()
        {
            using (var session = StandInDevice.Connect())
            {
                StandInDevice.EnsureInstalled(session);
                // Counts the lines in the reboot record, printing 0 when the file is missing. wc
                // -l with input redirection prints only the number, so int.Parse can read it.
                string reboots = "wc -l < /run/cortex-device/reboots 2>/dev/null || echo 0";
                int before = int.Parse(session.Run(reboots).Output);

                // The purge must remove the package and /opt/cortex, and the probe must stop
                // reporting an install.
                new Installer(session, new TestLog()).UninstallLinux(true, StandInDevice.Deadline());

                Assert.False(StandInDevice.CortexInstalled(session));
                Assert.False(session.Run("test -e /opt/cortex").Ok);
                Assert.False(StatusProbe.Probe(session, 8000).Installed);
                // The delayed reboot reaches the systemctl stand-in, and this machine stays up.
                for (int i = 0; i < 40 && int.Parse(session.Run(reboots).Output) == before; i++) Thread.Sleep(250);
                // The loop above waits up to 10 s (40 polls, 250 ms apart) for the count to move.
                // Exactly one new reboot must be recorded, and the session must still be connected
                // afterwards.
                Assert.Equal(before + 1, int.Parse(session.Run(reboots).Output));
                Assert.True(session.IsConnected);
            }
        }
    }
}
