using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace CortexManager
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        // Built with -target:winexe because this is a GUI; that detaches the
        // process from the console it was started from, so stdout goes nowhere
        // unless this is asked for by hand.
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        [STAThread]
        private static int Main(string[] args)
        {
            // Any further arguments after the host are ignored; a lone --selftest starts the
            // window.
            if (args.Length >= 2 && args[0] == "--selftest")
                return SelfTest(args[1]);

            // Without this the window is drawn for 96 DPI and Windows scales
            // every pixel, which is where the smeared text comes from.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }

        /// <summary>
        /// The same ssh session and host key callback as the window, run from
        /// a console against a device, so connection problems can be
        /// reproduced without the GUI.
        /// </summary>
        private static int SelfTest(string host)
        {
            // -1 attaches to the parent process's console.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1);
            // Starts output on a fresh line after the shell's prompt.
            Console.WriteLine();
            try
            {
                using (var session = new DeviceSession(host, "selftest", "selftest"))
                {
                    session.HostKeyCheck = (h, algorithm, fingerprint) =>
                    {
                        Console.WriteLine("host key: " + algorithm + " " + fingerprint);
                        // Prints every key and accepts it, so the self-test never stops at a host
                        // key prompt.
                        return true;  // accepted interactively, like pressing Yes
                    };
                    session.Connect();
                    Console.WriteLine("connected; OS=" + session.OS + " " + session.Description);
                }
                return 0;
            }
            catch (SshAuthenticationException e)
            {
                // Getting as far as asking is as good as it gets without knowing
                // the real password - and it means every step before it worked.
                Console.WriteLine("reached authentication: " + e.Message);
                // Reaching this point counts as success and exits with 0.
                return 0;
            }
            catch (Exception e)
            {
                // Walks the whole inner-exception chain, since the outer message often hides the
                // real cause.
                for (var inner = e; inner != null; inner = inner.InnerException)
                    Console.WriteLine(inner.GetType().FullName + ": " + inner.Message);
                // Exit code 1 is the only failure result; authentication failures count as
                // success.
                return 1;
            }
        }
    }
}
