/*
 * Tests the jobs that run on this PC alone: parsing a bundle, turning ProvisionSettings into a
 * shell argument string, the known-hosts file, and the saved connection fields. The constructor
 * touches TestHome, so XDG_CONFIG_HOME already points at a fresh temporary folder before any test
 * reads or writes LocalSettings.Folder. The last test confirms that folder lies under it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CortexManager.Tests
{
    /// <summary>The jobs that need no device: opening a bundle file, the settings command line and
    /// the two files kept on this PC.</summary>
    public class LocalJobTests
    {
        /// <summary>
        /// Calling the empty Isolate forces TestHome's static constructor to run before the test
        /// body.
        /// </summary>
        public LocalJobTests() { TestHome.Isolate(); }

        [Fact]
        public void OpeningABundleGivesWhatTheFormShows()
        {
            // Covers forms the parser must handle: the name both at top level and in settings, a
            // null setting, a device with only ip and kind, a lowercase kind, a bare number among
            // devices, and two empty motor objects.
            var bundle = CortexBundle.Parse(
                "{\"cortexBundle\":1,\"deviceName\":\"Line 3\"," +
                "\"settings\":{\"DeviceName\":\"Line 3\",\"serverPort\":8080,\"isLoggingEnabled\":true,\"logLocation\":null}," +
                "\"devices\":[{\"ip\":\"192.0.2.5\",\"name\":\"Pump\",\"driver\":\"modbus\",\"kind\":\"vfd\"},{\"ip\":\"192.0.2.6\",\"kind\":\"PLC\"},42]," +
                "\"motors\":[{},{}]}");

            Assert.Equal("Line 3", bundle.DeviceName);
            // The key is stored as DeviceName but looked up as deviceName, so the lookup must
            // ignore case.
            Assert.Equal("Line 3", bundle.Setting("deviceName"));
            Assert.Equal(8080, bundle.SettingInt("serverPort"));
            Assert.Equal(true, bundle.SettingBool("isLoggingEnabled"));
            Assert.Null(bundle.Setting("logLocation"));
            // The bare 42 is skipped, leaving two devices. Lowercase vfd still counts as VFD, and
            // a missing name reads as an empty string.
            Assert.Equal(2, bundle.Devices.Count);
            Assert.True(bundle.Devices[0].IsVfd);
            Assert.False(bundle.Devices[1].IsVfd);
            Assert.Equal("", bundle.Devices[1].Name);
            Assert.Equal(2, bundle.MotorProfileCount);

            // Valid JSON without the cortexBundle marker is rejected with FormatException.
            Assert.Throws<FormatException>(() => CortexBundle.Parse("{\"settings\":{\"deviceName\":\"x\"}}"));
        }

        [Fact]
        public void SettingsBecomeTheProvisioningCommandLine()
        {
            var settings = new ProvisionSettings
            {
                DeviceName = "Bob's line", ServerPort = 8080, Logging = false,
                AdminUser = "ops", CreateUser = true, AdminPassword = "secret-password",
            };
            // String values are single-quoted, and an embedded quote becomes '\''. Port and
            // logging stay bare, and the password never appears: it is passed as --admin-password
            // -.
            Assert.Equal("--device-name 'Bob'\\''s line' --server-port 8080 --logging false"
                + " --admin-user 'ops' --create-user --admin-password -",
                settings.ToArguments(ProvisionSettings.QuoteShell));

            // Clearing the password drops --admin-user and --create-user as well, so the account
            // options come only together with a password.
            settings.AdminPassword = null;
            Assert.Equal("--device-name 'Bob'\\''s line' --server-port 8080 --logging false",
                settings.ToArguments(ProvisionSettings.QuoteShell));
        }

        [Fact]
        public void HostKeysAreTrustedOnFirstUseAndRemembered()
        {
            var hosts = new KnownHosts();
            // Unseen hosts are Unknown, a trusted fingerprint is Known, and a different one for
            // the same host is Changed. A new KnownHosts instance reads the same answer back from
            // disk.
            Assert.Equal(HostKeyVerdict.Unknown, hosts.Check("known-hosts-test", "SHA256:first"));
            hosts.Trust("known-hosts-test", "SHA256:first");
            Assert.Equal(HostKeyVerdict.Known, hosts.Check("known-hosts-test", "SHA256:first"));
            Assert.Equal(HostKeyVerdict.Changed, hosts.Check("known-hosts-test", "SHA256:other"));
            Assert.Equal(HostKeyVerdict.Known, new KnownHosts().Check("known-hosts-test", "SHA256:first"));

            // A file that is there but cannot be read is not taken for an empty one.
            KnownHosts unread;
            // FileShare.None holds the file so the next KnownHosts cannot read it. An unknown
            // fingerprint must then count as Changed, not Unknown.
            using (new FileStream(Path.Combine(LocalSettings.Folder, "known_hosts"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                unread = new KnownHosts();
                Assert.Equal(HostKeyVerdict.Changed, unread.Check("known-hosts-test", "SHA256:other"));
            }
            // Trusting another host after the failed read must not lose the entry that could not
            // be read, so both hosts stay Known.
            unread.Trust("another-host", "SHA256:second");
            Assert.Equal(HostKeyVerdict.Known, new KnownHosts().Check("known-hosts-test", "SHA256:first"));
            Assert.Equal(HostKeyVerdict.Known, new KnownHosts().Check("another-host", "SHA256:second"));
        }

        [Fact]
        public void ConnectionFieldsAreSavedAndLoadedBack()
        {
            // An empty value is not kept: port, saved as an empty string, is absent after loading.
            LocalSettings.Save(new Dictionary<string, string> { { "host", "device.local" }, { "user", "moxa" }, { "port", "" } });
            var loaded = LocalSettings.Load();
            Assert.Equal("device.local", loaded["host"]);
            Assert.Equal("moxa", loaded["user"]);
            Assert.False(loaded.ContainsKey("port"));
            Assert.StartsWith(TestHome.Folder, LocalSettings.Folder);
        }
    }

    /// <summary>Points the user's settings folder (ApplicationData, which Mono takes from
    /// XDG_CONFIG_HOME) at a temporary folder, so no test writes into the real one.</summary>
    public static class TestHome
    {
        /// <summary>
        /// A new folder name for each test run, made unique by a GUID, under the system temp path.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cortex-manager-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, before Folder or Isolate is first used, so that ApplicationData lookups made
        /// afterwards in this process resolve under Folder.
        /// </summary>
        static TestHome() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder); }

        public static void Isolate() { }
    }
}
