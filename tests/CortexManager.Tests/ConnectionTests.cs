/*
 * Exercises the connection-level jobs against the device in StandInDevice, with each test opening
 * its own DeviceSession and disposing it at the end. The tests check what the code under test
 * returns or logs: the scanner's hosts and progress lines, the session's detected OS and
 * architecture, a separate run of the exe with --selftest, StatusProbe rows, and shell output
 * gathered by a TestLog. Sharing the xunit collection keeps these tests from running alongside the
 * lifecycle tests that install and purge the package on the same device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renci.SshNet.Common;
using Xunit;

namespace CortexManager.Tests
{
    /// <summary>The jobs that talk to the stand-in device without installing anything: scan, connect,
    /// self-test, status and terminal. Run in the stand-in's PC network namespace.</summary>
    [Collection("stand-in device")]
    public class ConnectionTests
    {
        /// <summary>
        /// Progress sink that keeps every reported line. Report takes the lock so that concurrent
        /// calls cannot corrupt the list.
        /// </summary>
        private sealed class Lines : IProgress<string>
        {
            public readonly List<string> All = new List<string>();
            public void Report(string value) { lock (All) All.Add(value); }
        }

        [Fact]
        public void ScanFindsTheDevice()
        {
            // Fails at once outside the PC namespace, because there a scan could reach other
            // networks and the single-host assertion below would not hold.
            StandInDevice.RequirePcNamespace();
            var progress = new Lines();
            var found = DeviceScanner.ScanAsync(progress, CancellationToken.None).GetAwaiter().GetResult();

            // Requires at least one progress line that contains ': ' and ends in a /24 network.
            Assert.Contains(progress.All, l => l.EndsWith("/24") && l.Contains(": "));
            // Assert.Single with a predicate needs exactly one host at the device address, so a
            // duplicate entry fails too.
            var device = Assert.Single(found, h => h.Address == StandInDevice.Host);
            Assert.StartsWith("SSH-2.0-OpenSSH", device.Banner);
            Assert.Equal("Linux", device.LooksLike);
        }

        [Fact]
        public void ConnectDetectsTheDeviceAndHonoursTheHostKeyAnswer()
        {
            using (var session = StandInDevice.Connect())
            {
                Assert.Equal(DeviceOS.Linux, session.OS);
                // The session's Architecture must equal what uname -m prints over the same
                // connection.
                Assert.Equal(session.Run("uname -m").Output, session.Architecture);
                Assert.Contains(" @ ", session.Description);
            }

            // Built by hand rather than through StandInDevice.Connect, so the host-key callback
            // can be set to refuse.
            using (var refused = new DeviceSession(StandInDevice.Host, StandInDevice.User, StandInDevice.Password))
            {
                // Refusing the key must make Connect throw and leave the session disconnected.
                refused.HostKeyCheck = (host, algorithm, fingerprint) => false;
                Assert.ThrowsAny<Exception>(() => refused.Connect());
                Assert.False(refused.IsConnected);
                // With no callback at all, the test still expects Connect to throw.
                refused.HostKeyCheck = null;
                Assert.ThrowsAny<Exception>(() => refused.Connect());
            }

            using (var wrong = new DeviceSession(StandInDevice.Host, StandInDevice.User, "not-the-password"))
            {
                // The key is accepted here, so the only possible failure is the wrong password,
                // and it must surface as SshAuthenticationException.
                wrong.HostKeyCheck = (host, algorithm, fingerprint) => true;
                Assert.Throws<SshAuthenticationException>(() => wrong.Connect());
            }
        }

        [Fact]
        public void SelfTestReachesAuthentication()
        {
            // Runs the built exe under mono with --selftest and the device host, with the exe path
            // in double quotes.
            var info = new ProcessStartInfo("mono", "\"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CortexManager.exe") + "\" --selftest " + StandInDevice.Host)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                // Both streams are read before WaitForExit, and the 60-second limit then bounds
                // the wait for exit.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                // The combined output is the failure message, so a non-zero exit shows what the
                // self-test printed.
                Assert.True(process.ExitCode == 0, output);
                Assert.Contains("host key: ", output);
                Assert.Contains("reached authentication", output);
            }
        }

        [Fact]
        public void StatusOfADeviceWithoutCortex()
        {
            using (var session = StandInDevice.Connect())
            {
                // Purges cortex if an earlier test left it installed, so the probe sees a device
                // without it.
                StandInDevice.EnsureRemoved(session);
                var status = StatusProbe.Probe(session, 8000);

                Assert.False(status.Installed);
                // The first row must be Device, and the last row must read unreachable when
                // nothing answers on port 8000.
                Assert.Equal("Device", status.Rows[0].Component);
                Assert.Contains(status.Rows, r => r.Component == "Cortex" && r.State == "not installed");
                Assert.Equal("unreachable", status.Rows.Last().State);
            }
        }

        [Fact]
        public void TerminalRunsLinesAndAnswersSudo()
        {
            using (var session = StandInDevice.Connect())
            {
                var log = new TestLog();
                session.OpenShell(log);
                // Shell arithmetic makes the expected text appear only in the output: the typed
                // line holds terminal-$((6*7)), and the output holds terminal-42.
                session.ShellWrite("echo terminal-$((6*7))\n");
                Assert.True(log.WaitFor("terminal-42", TimeSpan.FromSeconds(10)), log.Text);

                // sudo -k drops cached credentials so sudo has to prompt. The log must show the
                // password was sent, and the inner sh's exit code 7 comes back as the run's
                // ExitCode.
                var run = session.ShellRun("sudo -k; sudo sh -c 'exit 7'");
                Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(7, run.Result.ExitCode);
                Assert.Contains("(sudo password sent)", log.Text);

                var interrupted = session.ShellRun("sleep 30");
                // Gives sleep time to start before the interrupt is sent.
                Thread.Sleep(500);
                session.Interrupt();
                Assert.True(interrupted.Wait(TimeSpan.FromSeconds(5)));
                // The interrupted run must finish within 5 s and not be Ok. The following ShellRun
                // shows the shell still accepts commands.
                Assert.False(interrupted.Result.Ok);
                Assert.True(session.ShellRun("true").Wait(TimeSpan.FromSeconds(5)));
            }
        }
    }
}
