using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CortexManager
{
    public sealed class FoundHost
    {
        public string Address;
        public string Banner;
        public string LooksLike;
    }

    public static class DeviceScanner
    {
        /// <summary>
        /// Walk every wired adapter that is up, take the /24 around each of
        /// its IPv4 addresses, add whatever the ARP cache knows, and probe
        /// port 22 on every host. Whatever answers is returned with its SSH
        /// banner and a guess at what it runs.
        /// </summary>
        public static async Task<List<FoundHost>> ScanAsync(
            IProgress<string> progress, CancellationToken ct)
        {
            var hosts = new HashSet<string>();
            var own = new HashSet<string>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (!IsWired(nic.NetworkInterfaceType)) continue;

                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                    var bytes = ip.Address.GetAddressBytes();
                    // Loopback is skipped so the sweep never targets this machine's own 127.x
                    // range.
                    if (bytes[0] == 127) continue;

                    // Own addresses are collected so they can be removed after the sweep and the
                    // ARP cache add them back.
                    own.Add(ip.Address.ToString());
                    var prefix = PrefixLength(ip.IPv4Mask);
                    progress.Report($"{nic.Name}: {ip.Address}/{prefix}");

                    if (prefix < 24)
                        progress.Report("  subnet wider than /24 - scanning the nearest /24 plus the ARP cache");

                    for (var last = 1; last <= 254; last++)
                        hosts.Add($"{bytes[0]}.{bytes[1]}.{bytes[2]}.{last}");
                }
            }

            // Only adapters are checked here; an adapter that is up but has no IPv4 address also
            // lands here.
            if (hosts.Count == 0)
            {
                progress.Report("no wired adapter is up - check the cable");
                return new List<FoundHost>();
            }

            // A device with a static address outside the adapter's subnet is
            // not covered by the sweep; the ARP cache holds whatever this
            // machine has traded packets with, which may include it.
            foreach (var neighbour in ArpNeighbours()) hosts.Add(neighbour);

            // Removed after the ARP merge, so an own address listed in the cache is dropped too.
            hosts.ExceptWith(own);
            progress.Report($"probing {hosts.Count} addresses on port 22...");

            // At most 96 probes are open at once; each holds a socket for up to 0.8 s connect plus
            // 1.5 s read.
            var gate = new SemaphoreSlim(96);
            var tasks = hosts.Select(async address =>
            {
                // Cancelling while waiting here throws out of WhenAll, so the whole scan ends with
                // an exception rather than a partial list.
                await gate.WaitAsync(ct);
                try { return await ProbeAsync(address, ct); }
                finally { gate.Release(); }
            }).ToList();

            var found = await Task.WhenAll(tasks);
            return found.Where(r => r != null).OrderBy(r => r.Address, new IpComparer()).ToList();
        }

        /// <summary>
        /// Only wired Ethernet adapters count; Wi-Fi, virtual adapters and
        /// VPNs are skipped.
        /// </summary>
        private static bool IsWired(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Set bits in a dotted-quad mask; a missing mask counts as /24.</summary>
        private static int PrefixLength(IPAddress mask)
        {
            if (mask == null) return 24;
            var bits = 0;
            foreach (var b in mask.GetAddressBytes())
                for (var bit = 7; bit >= 0; bit--)
                    if ((b & (1 << bit)) != 0) bits++;
            return bits;
        }

        /// <summary>
        /// The IPv4 addresses in this machine's ARP cache, as listed by
        /// "arp -a", without multicast and broadcast entries.
        /// </summary>
        private static IEnumerable<string> ArpNeighbours()
        {
            var found = new List<string>();
            try
            {
                // Every network, not just the adapter's own - an address
                // outside it may be the one that answers.
                var info = new ProcessStartInfo("arp", "-a")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                };
                using (var arp = Process.Start(info))
                {
                    var output = arp.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting, so a full pipe cannot stall the
                    // child; the wait is capped at 3 seconds.
                    arp.WaitForExit(3000);
                    foreach (Match m in Regex.Matches(output,
                        @"^\s*(\d+\.\d+\.\d+\.\d+)\s+[0-9a-f-]{17}\s+(dynamic|static)",
                        RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        var ip = m.Groups[1].Value;
                        // Multicast and broadcast entries are not hosts.
                        if (ip.StartsWith("224.") || ip.StartsWith("239.") || ip.EndsWith(".255")) continue;
                        found.Add(ip);
                    }
                }
            }
            catch { }
            return found;
        }

        private sealed class IpComparer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                IPAddress x, y;
                if (IPAddress.TryParse(a, out x) && IPAddress.TryParse(b, out y))
                {
                    var bx = x.GetAddressBytes(); var by = y.GetAddressBytes();
                    for (var i = 0; i < 4; i++)
                        if (bx[i] != by[i]) return bx[i].CompareTo(by[i]);
                    return 0;
                }
                // Falls back to ordinal order when either side is not an address, so the comparer
                // never throws on bad input.
                return string.CompareOrdinal(a, b);
            }
        }

        private static async Task<FoundHost> ProbeAsync(string address, CancellationToken ct)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(address, 22);
                    // A connect that neither succeeds nor fails within 800 ms counts as no host;
                    // the pending connect is abandoned when the client is disposed.
                    var done = await Task.WhenAny(connect, Task.Delay(800, ct));
                    if (done != connect || connect.IsFaulted) return null;

                    // No round trip needed: an SSH server announces itself
                    // before the client says anything.
                    var stream = client.GetStream();
                    var banner = new byte[256];
                    var read = stream.ReadAsync(banner, 0, banner.Length, ct);
                    var got = await Task.WhenAny(read, Task.Delay(1500, ct));
                    if (got != read || read.IsFaulted) return null;
                    var n = read.Result;
                    // Zero bytes means the peer closed without a banner.
                    if (n <= 0) return null;

                    // A single read may return only part of the banner; whatever arrived in the
                    // first read is kept.
                    var line = Encoding.ASCII.GetString(banner, 0, n).Trim();
                    return new FoundHost { Address = address, Banner = line, LooksLike = Guess(line) };
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Order matters: the Windows and distribution checks must run before the generic "SSH-"
        /// match, which catches every banner.
        /// </summary>
        private static string Guess(string banner)
        {
            if (banner.IndexOf("OpenSSH_for_Windows", StringComparison.OrdinalIgnoreCase) >= 0) return "Windows";
            if (Regex.IsMatch(banner, "Debian|Ubuntu|Raspbian", RegexOptions.IgnoreCase)) return "Linux";
            if (banner.StartsWith("SSH-")) return "Linux (probably)";
            return "SSH server";
        }
    }
}
