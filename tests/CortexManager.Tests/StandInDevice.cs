/*
 * Reads the device's host, user, password and network names from stubs/device/device.conf, which
 * is found by walking up from the test binary's folder. Around these it offers the helpers the
 * device tests share: connecting with any host key accepted, running sudo through an interactive
 * shell, and installing or purging the cortex package only when dpkg shows it is needed. Static
 * fields load the file once on first use, and a missing key throws KeyNotFoundException from the
 * dictionary. TestLog is the ILog handed to the code under test; it collects text under a lock so
 * tests can poll it while other threads write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Xunit;

namespace CortexManager.Tests
{
    /// <summary>
    /// Test classes tagged with this name run one at a time and not alongside any other collection,
    /// because they all change the same device.
    /// </summary>
    [CollectionDefinition("stand-in device", DisableParallelization = true)]
    public class StandInDeviceCollection { }

    /// <summary>The stand-in Linux device of stubs/device, as its settings file describes it.</summary>
    public static class StandInDevice
    {
        /// <summary>
        /// Declared before Conf because static initialisers run in text order and ReadConf needs
        /// RepoRoot.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        private static readonly Dictionary<string, string> Conf = ReadConf();

        public static string Host { get { return Conf["DEVICE_HOST"]; } }
        public static string User { get { return Conf["DEVICE_USER"]; } }
        public static string Password { get { return Conf["DEVICE_PASSWORD"]; } }

        /// <summary>The package that stubs/cortex/build-deb.sh built next to the exe's folder.</summary>
        public static string Deb
        {
            get
            {
                // Takes the first match in any folder below src/bin. With several builds present,
                // the one chosen depends on the order Directory.GetFiles returns.
                var deb = Directory.GetFiles(Path.Combine(RepoRoot, "src", "bin"), "cortex_*.deb", SearchOption.AllDirectories).FirstOrDefault();
                Assert.True(deb != null, "no cortex_*.deb under src/bin: run stubs/cortex/build-deb.sh");
                return deb;
            }
        }

        /// <summary>Fails unless this process runs in the PC namespace, whose only adapter besides
        /// loopback is the link to the device, so a scan can reach nothing else.</summary>
        public static void RequirePcNamespace()
        {
            // Collects every adapter other than loopback and the configured PC link. The check
            // needs that list empty and the link present.
            var others = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.Name != Conf["PC_LINK"])
                .Select(n => n.Name).ToList();
            Assert.True(others.Count == 0 && NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == Conf["PC_LINK"]),
                "not in the stand-in's PC network namespace (found " + string.Join(", ", others) + "): run the tests with ip netns exec " + Conf["PC_NETNS"]);
        }

        public static DeviceSession Connect()
        {
            var session = new DeviceSession(Host, User, Password);
            // Accepts every host key so tests never stop on the trust question. ConnectionTests
            // checks refusal separately.
            session.HostKeyCheck = (host, algorithm, fingerprint) => true;
            session.Connect();
            return session;
        }

        /// <summary>
        /// Each call starts a fresh three-minute window, so each long job gets its own limit
        /// counted from when it is requested.
        /// </summary>
        public static CancellationToken Deadline() { return new CancellationTokenSource(TimeSpan.FromMinutes(3)).Token; }

        public static CommandResult Sudo(DeviceSession session, string command)
        {
            // Opens a shell on first use, because sudo runs through the shell session rather than
            // through Run.
            if (!session.HasShell) session.OpenShell(new TestLog());
            // Gives sudo a fixed prompt string in place of its default one.
            var run = session.ShellRun("sudo -p '__SUDO__' " + command);
            Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "timed out: " + command);
            return run.Result;
        }

        public static bool CortexInstalled(DeviceSession session)
        {
            // Only the exact status install ok installed counts, so a package that was removed but
            // left its config files is treated as absent.
            return session.Run("dpkg-query -W -f='${Status}' cortex 2>/dev/null").Output == "install ok installed";
        }

        public static void EnsureInstalled(DeviceSession session)
        {
            // Installs without settings only when the package is missing, so the tests that call
            // it do not depend on order.
            if (!CortexInstalled(session)) new Installer(session, new TestLog()).InstallLinux(Deb, null, false, Deadline());
        }

        public static void EnsureRemoved(DeviceSession session)
        {
            // Purges rather than removes, so the package's configuration files go as well.
            if (CortexInstalled(session)) Sudo(session, "dpkg --purge cortex");
        }

        private static string FindRepoRoot()
        {
            // Walks up parent folders until one holds stubs/device/device.conf. Passing the
            // filesystem root throws.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "device", "device.conf"))) return dir.FullName;
            throw new InvalidOperationException("stubs/device/device.conf not found above the test folder");
        }

        private static Dictionary<string, string> ReadConf()
        {
            var values = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(Path.Combine(RepoRoot, "stubs", "device", "device.conf")))
            {
                // Splits at the first = only, so values may contain =. Lines starting with #, and
                // lines with no key before =, are skipped. A repeated key keeps its last value.
                var i = line.IndexOf('=');
                if (i > 0 && !line.StartsWith("#")) values[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return values;
        }
    }

    /// <summary>Collects what the code under test logs.</summary>
    public sealed class TestLog : ILog
    {
        private readonly StringBuilder text = new StringBuilder();
        /// <summary>
        /// Reading under the lock means Text never interleaves with a Write from another thread.
        /// </summary>
        public string Text { get { lock (text) return text.ToString(); } }
        public void Write(string value) { lock (text) text.Append(value); }
        public void Info(string value) { Write(value + "\n"); }
        public void Warn(string value) { Write(value + "\n"); }
        public void Error(string value) { Write(value + "\n"); }

        public bool WaitFor(string expected, TimeSpan timeout)
        {
            // Polls every 50 ms until the text appears or the timeout passes, then checks once
            // more so that text arriving at the last moment still counts.
            var until = DateTime.UtcNow + timeout;
            while (!Text.Contains(expected) && DateTime.UtcNow < until) Thread.Sleep(50);
            return Text.Contains(expected);
        }
    }
}
