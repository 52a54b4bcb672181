/*
 * Wraps one SSH connection to a device and runs commands in three ways: one-shot exec with
 * captured output, streamed exec that logs output as it arrives, and one persistent interactive
 * shell. Connect must come first; it detects the remote OS, and Linux install paths are then
 * probed lazily through LinuxInstallDir. OpenShell starts a background read loop, and ShellRun
 * appends a numbered exit-status marker to each command. OnShellData watches for that marker to
 * complete the waiting task. The buffers shared between callers and the reader thread are guarded
 * by one lock.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace CortexManager
{
    public sealed class CommandResult
    {
        public int ExitCode;
        public string Output = "";
        public string Error = "";
        /// <summary>
        /// Ok is true only for exit status 0. The -1 used for timeouts, a missing status and shell
        /// failures counts as failure.
        /// </summary>
        public bool Ok { get { return ExitCode == 0; } }
    }

    /// <summary>
    /// One SSH connection to a device, with the OS detected on connect.
    /// </summary>
    public sealed class DeviceSession : IDisposable
    {
        public const string DefaultLinuxDir = "/opt/cortex";
        public string Host { get; private set; }
        public string User { get; private set; }
        public DeviceOS OS { get; private set; }
        public string Description { get; private set; }
        public string Architecture { get; private set; }

        /// <summary>
        /// Never null, because the constructor turns null into "". An empty password turns off
        /// automatic sudo answers in the shell.
        /// </summary>
        private readonly string password;
        private SshClient ssh;
        /// <summary>
        /// Cache for LinuxInstallDir; null means it has not been resolved for the current
        /// connection.
        /// </summary>
        private string linuxInstallDir;
        /// <summary>
        /// Called with host, key type and "SHA256:&lt;fingerprint&gt;". When it is null, no key is
        /// trusted.
        /// </summary>
        public Func<string, string, string, bool> HostKeyCheck;

        public DeviceSession(string host, string user, string password)
        {
            Host = host; User = user; this.password = password ?? "";
            Description = ""; Architecture = "";
        }

        public bool IsConnected { get { return ssh != null && ssh.IsConnected; } }

        /// <summary>
        /// Builds fresh connection info for every client, so the SFTP and SCP transfers open their
        /// own connections with the same credentials. Keyboard-interactive auth is offered
        /// alongside password auth; any prompt whose text contains "assword" gets the password, and
        /// other prompts stay unanswered.
        /// </summary>
        private ConnectionInfo MakeConnectionInfo()
        {
            var pw = new PasswordAuthenticationMethod(User, password);
            var kbd = new KeyboardInteractiveAuthenticationMethod(User);
            kbd.AuthenticationPrompt += delegate(object s, AuthenticationPromptEventArgs e)
            {
                foreach (var prompt in e.Prompts)
                    if (prompt.Request.IndexOf("assword", StringComparison.OrdinalIgnoreCase) >= 0)
                        prompt.Response = password;
            };
            var info = new ConnectionInfo(Host, 22, User, pw, kbd);
            info.Timeout = TimeSpan.FromSeconds(15);
            return info;
        }

        private void OnHostKey(object sender, HostKeyEventArgs e)
        {
            // Every client built here, including the transfer clients, sends its host key through
            // this check, so the callback is asked once per connection.
            e.CanTrust = HostKeyCheck != null && HostKeyCheck(Host, e.HostKeyName, "SHA256:" + e.FingerPrintSHA256);
        }

        public void Connect()
        {
            var client = new SshClient(MakeConnectionInfo());
            client.HostKeyReceived += OnHostKey;
            client.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // If the connect fails, the new client is disposed and the previous ssh field is left
            // as it was.
            try { client.Connect(); }
            catch { client.Dispose(); throw; }
            ssh = client;
            // Stale paths must not leak between devices: a Linux box's install dir means
            // nothing for a Windows one.
            linuxInstallDir = null;
            // DetectOS runs its commands through Run, which needs ssh to be set, so it must come
            // after the assignment.
            DetectOS();
        }

        /// <summary>
        /// Tries uname first and falls back to cmd /c ver; if neither identifies the system, OS
        /// stays Unknown. Example: uname printing "Linux aarch64" sets OS to Linux and Architecture
        /// to "aarch64".
        /// </summary>
        private void DetectOS()
        {
            OS = DeviceOS.Unknown;
            var uname = Run("uname -s -m 2>/dev/null");
            if (uname.Ok && uname.Output.StartsWith("Linux"))
            {
                OS = DeviceOS.Linux;
                var parts = uname.Output.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Architecture = parts.Length > 1 ? parts[1] : "";
                // Prints the os-release pretty name, then " @ ", then the hostname, all on one
                // line.
                var os = Run(". /etc/os-release 2>/dev/null && printf '%s' \"$PRETTY_NAME\"; printf ' @ '; hostname 2>/dev/null");
                Description = os.Ok ? os.Output : "Linux";
                return;
            }
            if (uname.Ok && uname.Output.StartsWith("Darwin")) { OS = DeviceOS.MacOS; Description = "macOS"; return; }

            var ver = Run("cmd /c ver");
            if (ver.Ok && ver.Output.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                OS = DeviceOS.Windows;
                var hostname = Run("hostname");
                Description = ver.Output.Trim() + (hostname.Ok ? " @ " + hostname.Output.Trim() : "");
                // The value is lowercased to match the style of uname's machine names.
                var arch = Run("cmd /c echo %PROCESSOR_ARCHITECTURE%");
                Architecture = arch.Ok ? arch.Output.Trim().ToLowerInvariant() : "";
            }
        }

        /// <summary>
        /// Uses a 60-second timeout.
        /// </summary>
        public CommandResult Run(string command) { return Run(command, TimeSpan.FromSeconds(60)); }

        public string LinuxInstallDir
        {
            get
            {
                if (linuxInstallDir != null) return linuxInstallDir;
                // The default is cached before probing. A failed probe or a non-Linux session
                // therefore resolves to the default without retrying, until ForgetInstallDir or
                // Connect clears the cache.
                linuxInstallDir = DefaultLinuxDir;
                if (OS != DeviceOS.Linux || !IsConnected) return linuxInstallDir;
                // Follow the service's own unit file rather than guessing, then fall back
                // to the known locations.
                var probe = Run("w=$(systemctl show cortex.service -p WorkingDirectory --value 2>/dev/null); e=$(systemctl show cortex.service -p ExecStart --value 2>/dev/null | sed -n 's/.*path=\\([^ ;]*\\).*/\\1/p' | head -1); [ -n \"$e\" ] && e=$(dirname \"$e\"); for d in \"$w\" \"$e\" /opt/cortex \"$HOME/CortexC\" /home/moxa/CortexC; do [ -n \"$d\" ] && [ -x \"$d/main\" ] && { printf '%s' \"$d\"; exit 0; }; done");
                var found = probe.Output.Trim();
                // Accepts only a single absolute path, so any other output leaves the default in
                // place.
                if (found.Length > 0 && found[0] == '/' && found.IndexOf('\n') < 0) linuxInstallDir = found;
                return linuxInstallDir;
            }
        }

        /// <summary>
        /// Makes the next LinuxInstallDir read probe the device again.
        /// </summary>
        public void ForgetInstallDir() { linuxInstallDir = null; }

        /// <summary>
        /// Execute blocks until the command ends or the timeout fires. A timeout becomes ExitCode
        /// -1 with Error "timed out" rather than an exception, and a missing exit status also maps
        /// to -1. Output and error text are trimmed.
        /// </summary>
        public CommandResult Run(string command, TimeSpan timeout)
        {
            if (!IsConnected) throw new InvalidOperationException("not connected");
            using (var cmd = ssh.CreateCommand(command))
            {
                cmd.CommandTimeout = timeout;
                string output;
                try { output = cmd.Execute(); }
                catch (SshOperationTimeoutException) { return new CommandResult { ExitCode = -1, Error = "timed out" }; }
                return new CommandResult
                {
                    ExitCode = cmd.ExitStatus ?? -1,
                    Output = (output ?? "").Trim(),
                    Error = (cmd.Error ?? "").Trim()
                };
            }
        }

        /// <summary>
        /// Runs a command streaming its output, with optional text written to its stdin.
        /// </summary>
        public int RunStreaming(string command, string stdin, ILog log, CancellationToken ct)
        {
            if (!IsConnected) throw new InvalidOperationException("not connected");
            using (var cmd = ssh.CreateCommand(command))
            {
                // The 30-minute timeout bounds the whole streamed run.
                cmd.CommandTimeout = TimeSpan.FromMinutes(30);
                // The command is started before its input is written, so the input stream has a
                // running channel to write into.
                var op = cmd.ExecuteAsync(ct);
                // The input stream is disposed straight after writing, so the command gets no
                // further input after the given text.
                using (var input = cmd.CreateInputStream())
                {
                    if (!string.IsNullOrEmpty(stdin))
                    {
                        var bytes = Encoding.UTF8.GetBytes(stdin);
                        input.Write(bytes, 0, bytes.Length);
                    }
                }

                // stdout and stderr are drained on separate tasks into the same log, so text from
                // the two can interleave.
                var pumpOut = Task.Run(() => Pump(cmd.OutputStream, log));
                var pumpErr = Task.Run(() => Pump(cmd.ExtendedOutputStream, log));
                try { op.GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { return -1; }
                // Waiting for both pumps after the command ends makes sure the last output is
                // logged before the exit status is returned.
                Task.WaitAll(pumpOut, pumpErr);
                return cmd.ExitStatus ?? -1;
            }
        }

        /// <summary>
        /// The decoder keeps incomplete UTF-8 sequences across reads, so a multi-byte character
        /// split between two chunks still decodes correctly. 4096 bytes never decode to more than
        /// 4096 chars, so the 8192-char buffer is always large enough. A read error ends pumping
        /// without being reported.
        /// </summary>
        private static void Pump(Stream stream, ILog log)
        {
            var buffer = new byte[4096];
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[8192];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    int count = decoder.GetChars(buffer, 0, read, chars, 0);
                    log.Write(StripAnsi(new string(chars, 0, count)));
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries SFTP on a connection of its own first. Any SshException, from connecting or from
        /// transferring, sends the whole file again over SCP with the remote path shell-quoted.
        /// Progress receives bytes sent and the total.
        /// </summary>
        public void Upload(string localPath, string remotePath, Action<long, long> progress)
        {
            long total = new FileInfo(localPath).Length;
            try
            {
                using (var sftp = new SftpClient(MakeConnectionInfo()))
                {
                    sftp.HostKeyReceived += OnHostKey;
                    sftp.Connect();
                    using (var input = File.OpenRead(localPath))
                        sftp.UploadFile(input, remotePath, true, delegate(ulong sent) { if (progress != null) progress((long)sent, total); });
                }
            }
            catch (SshException)
            {
                // Devices this old speak scp only.
                using (var scp = new ScpClient(MakeConnectionInfo(), RemotePathTransformation.ShellQuote))
                {
                    scp.HostKeyReceived += OnHostKey;
                    scp.Connect();
                    if (progress != null) scp.Uploading += delegate(object s, ScpUploadEventArgs e) { progress(e.Uploaded, e.Size); };
                    scp.Upload(new FileInfo(localPath), remotePath);
                }
            }
        }

        // ---- the session's interactive shell ----------------------------------------

        private ShellStream shell;
        private ILog shellLog;
        /// <summary>
        /// Volatile because the reader thread polls it while other threads clear it.
        /// </summary>
        private volatile bool shellOpen;
        /// <summary>
        /// Guards capture, tail, displayBuffer, pending, pendingId and sudoAnswers, which the
        /// reader thread and ShellRun callers share.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Raw text received since the current ShellRun began; the command's output is cut from it
        /// up to the marker.
        /// </summary>
        private readonly StringBuilder capture = new StringBuilder();
        private readonly StringBuilder displayBuffer = new StringBuilder();
        /// <summary>
        /// The last 500 received characters, kept so that a sudo prompt split across reads is still
        /// matched.
        /// </summary>
        private string tail = "";
        private int commandCounter;
        private int pendingId;
        private TaskCompletionSource<CommandResult> pending;
        /// <summary>
        /// Counts sudo prompts answered for the current command, capped at two.
        /// </summary>
        private int sudoAnswers;
        /// <summary>
        /// Matches CSI sequences, OSC sequences ending in BEL, the ESC = and ESC &gt; keypad modes,
        /// and carriage returns.
        /// </summary>
        private static readonly Regex Ansi = new Regex("\\x1b\\[[0-9;?]*[ -/]*[@-~]|\\x1b\\][^\\x07]*\\x07|\\x1b[=>]|\\r", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the command id and group 2 the exit status, as printed by the echo that
        /// ShellRun appends.
        /// </summary>
        private static readonly Regex Marker = new Regex("__RC(\\d+)_(\\d+)__", RegexOptions.Compiled);
        /// <summary>
        /// Only a prompt at the very end of the recent text counts, so prompt text followed by
        /// later output is not matched.
        /// </summary>
        private static readonly Regex SudoPrompt = new Regex(@"(\[sudo\] password for [^\r\n]*:|__SUDO__)\s*$", RegexOptions.Compiled);

        public bool HasShell { get { return shellOpen && shell != null; } }

        public void OpenShell(ILog log)
        {
            if (HasShell) return;
            shellLog = log;
            // Opens a pseudo-terminal of type "dumb" with 200 columns, 50 rows and a 65536-byte
            // buffer.
            shell = ssh.CreateShellStream("dumb", 200, 50, 0, 0, 65536);
            shellOpen = true;
            shell.Closed += delegate { shellOpen = false; FailPending("the shell closed"); };
            // The read loop must run before ShellRun, because the init command completes only when
            // its marker is read back.
            Task.Run(new Action(ReadLoop));
            // No echo and no prompt at all: every command says where it ended up with a
            // marker line, so nothing has to be scraped out of a prompt string. With SIGINT
            // trapped, the shell does not drop the rest of a line whose command Ctrl-C ends, so
            // the marker still comes.
            var init = ShellRun("stty -echo 2>/dev/null; PS1=''; PROMPT_COMMAND=''; export TERM=dumb; trap : INT");
            // The result of the init command is not checked; OpenShell returns after at most ten
            // seconds either way.
            init.Wait(TimeSpan.FromSeconds(10));
        }

        public void CloseShell()
        {
            // Clearing the flag first lets the read loop stop. Clearing the field before disposing
            // makes HasShell false at once.
            shellOpen = false;
            var s = shell; shell = null;
            if (s != null) { try { s.Dispose(); } catch { } }
            FailPending("the shell was closed");
        }

        /// <summary>
        /// The pending task is taken under the lock but completed outside it, so continuations
        /// never run while gate is held. Because pending is cleared, only the first caller
        /// completes it.
        /// </summary>
        private void FailPending(string why)
        {
            TaskCompletionSource<CommandResult> waiting;
            lock (gate) { waiting = pending; pending = null; }
            if (waiting != null) waiting.TrySetResult(new CommandResult { ExitCode = -1, Error = why });
        }

        /// <summary>
        /// Runs on a pool thread until the shell closes, a read throws, or an empty read finds the
        /// connection gone; otherwise empty reads are retried every 30 ms. Whatever stops the loop,
        /// the waiting command is failed.
        /// </summary>
        private void ReadLoop()
        {
            while (shellOpen)
            {
                string text;
                try { var s = shell; if (s == null) break; text = s.Read(); }
                catch { break; }
                if (string.IsNullOrEmpty(text)) { if (!IsConnected) break; Thread.Sleep(30); continue; }
                OnShellData(text);
            }
            shellOpen = false;
            FailPending("the connection dropped");
        }

        /// <summary>
        /// Makes every decision under the lock, then writes the log, sends any sudo reply and
        /// completes the task outside it.
        /// </summary>
        private void OnShellData(string text)
        {
            TaskCompletionSource<CommandResult> completed = null;
            CommandResult result = null;
            bool answerSudo = false;
            string forDisplay;

            lock (gate)
            {
                capture.Append(text);
                tail += text;
                if (tail.Length > 500) tail = tail.Substring(tail.Length - 500);

                if (pending != null)
                {
                    var all = capture.ToString();
                    var m = Marker.Match(all);
                    // Example: after ShellRun hands out id 4 and the command exits with 2, the
                    // shell prints __RC4_2__. That gives ExitCode 2 and Output holding the text
                    // before the marker.
                    if (m.Success && int.Parse(m.Groups[1].Value) == pendingId)
                    {
                        result = new CommandResult { ExitCode = int.Parse(m.Groups[2].Value), Output = StripAnsi(all.Substring(0, m.Index)).Trim() };
                        completed = pending; pending = null;
                    }
                }

                if (password.Length > 0 && sudoAnswers < 2 && SudoPrompt.IsMatch(StripAnsi(tail)))
                {
                    sudoAnswers++;
                    // Clearing tail after answering keeps the same prompt text from matching again
                    // on the next chunk.
                    tail = "";
                    answerSudo = true;
                }

                // Log only whole lines, and never the marker plumbing that tells this
                // application where each command ended.
                displayBuffer.Append(StripAnsi(text));
                var buffered = displayBuffer.ToString();
                int cut = buffered.LastIndexOf('\n');
                var complete = cut >= 0 ? buffered.Substring(0, cut + 1) : "";
                var partial = cut >= 0 ? buffered.Substring(cut + 1) : buffered;
                // A trailing partial line is held back only when it may be the start of a marker,
                // so a prompt without a newline still reaches the log at once. Example: "a\nb"
                // logs both parts, while "a\n__RC4_" logs "a\n" and keeps "__RC4_" for the next
                // chunk.
                if (partial.IndexOf("__RC", StringComparison.Ordinal) < 0) { complete += partial; partial = ""; }
                displayBuffer.Length = 0; displayBuffer.Append(partial);

                // Removes every line that contains a marker, together with its newline.
                forDisplay = MarkerLine.Replace(complete, "");
            }

            if (forDisplay.Length > 0 && shellLog != null) shellLog.Write(forDisplay);
            if (answerSudo)
            {
                // A write error is swallowed, leaving the prompt unanswered.
                try { shell.Write(password + "\n"); } catch { }
                if (shellLog != null) shellLog.Info("(sudo password sent)");
            }
            if (completed != null) completed.TrySetResult(result);
        }

        /// <summary>
        /// Runs one command in the session's shell and waits for its marker. The task
        /// completes with the command's own exit status - never the shell's.
        /// </summary>
        public Task<CommandResult> ShellRun(string command)
        {
            if (!HasShell) throw new InvalidOperationException("no shell");
            TaskCompletionSource<CommandResult> waiting;
            int id;
            lock (gate)
            {
                // Only one shell command may be outstanding, because output is credited to it
                // through the single capture buffer.
                if (pending != null) throw new InvalidOperationException("a shell command is already running");
                // Resetting here means Output holds only this command's text and the sudo reply
                // limit starts again.
                capture.Length = 0; tail = ""; sudoAnswers = 0;
                id = ++commandCounter; pendingId = id;
                waiting = pending = new TaskCompletionSource<CommandResult>();
            }
            // The echo runs after the command whatever its result, and $? expands to the command's
            // own exit status. Example: with id 7, "ls" is sent as ls; echo "__RC7_$?__".
            shell.Write(command + "; echo \"__RC" + id + "_$?__\"\n");
            return waiting.Task;
        }

        /// <summary>Sends Ctrl-C to the shell.</summary>
        public void Interrupt()
        {
            // Character 0x03 is what a terminal sends for Ctrl-C. With SIGINT trapped by
            // OpenShell, the shell itself survives and still prints the marker.
            try { if (HasShell) shell.Write("\x03"); } catch { }
        }

        public void ShellWrite(string text)
        {
            if (HasShell) shell.Write(text);
        }

        /// <summary>Removes ANSI escape sequences and carriage returns from terminal output.</summary>
        public static string StripAnsi(string text)
        {
            return Ansi.Replace(text, "");
        }

        // ------------------------------------------------------------------------------

        private static readonly Regex MarkerLine = new Regex(@"[^\n]*__RC\d+_[^\n]*\n?", RegexOptions.Compiled);

        public void Dispose()
        {
            // Closing the shell first stops the read loop and fails any waiting command before the
            // client is released.
            CloseShell();
            var c = ssh; ssh = null;
            if (c != null)
            {
                // Disconnect errors are ignored, so Dispose still releases the client.
                try { if (c.IsConnected) c.Disconnect(); } catch { }
                c.Dispose();
            }
        }
    }
}
