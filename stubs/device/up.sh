#!/usr/bin/env bash
# Brings up the stand-in Linux device: not a real device, but this machine's own Debian OpenSSH
# server, sudo and dpkg reached through a network namespace of their own. Two namespaces, this
# PC's side and the device's, are joined by a veth pair on a private /24 (device.conf), so a scan
# run in the PC namespace sees only the device. Adds the sign-in account with sudo and puts the
# systemctl stand-in first on every PATH. Run as root; running it again, or after a half-finished
# run, brings everything back up.
set -e
here=$(cd "$(dirname "$0")" && pwd)
. "$here/device.conf"

for ns in "$PC_NETNS" "$DEVICE_NETNS"; do
    [ -e "/run/netns/$ns" ] || ip netns add "$ns"
done
if ! ip -n "$PC_NETNS" link show "$PC_LINK" >/dev/null 2>&1 ||
   ! ip -n "$DEVICE_NETNS" link show "$DEVICE_LINK" >/dev/null 2>&1; then
    ip -n "$PC_NETNS" link del "$PC_LINK" 2>/dev/null || true
    ip -n "$DEVICE_NETNS" link del "$DEVICE_LINK" 2>/dev/null || true
    ip link del "$PC_LINK" 2>/dev/null || true
    ip link add "$PC_LINK" netns "$PC_NETNS" type veth peer name "$DEVICE_LINK" netns "$DEVICE_NETNS"
fi
ip -n "$PC_NETNS" addr replace "$PC_ADDRESS/24" dev "$PC_LINK"
ip -n "$DEVICE_NETNS" addr replace "$DEVICE_HOST/24" dev "$DEVICE_LINK"
for ns in "$PC_NETNS" "$DEVICE_NETNS"; do ip -n "$ns" link set lo up; done
ip -n "$PC_NETNS" link set "$PC_LINK" up
ip -n "$DEVICE_NETNS" link set "$DEVICE_LINK" up

# The device's sign-in account, allowed to use sudo with its password.
id "$DEVICE_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$DEVICE_USER"
echo "$DEVICE_USER:$DEVICE_PASSWORD" | chpasswd
echo "$DEVICE_USER ALL=(ALL:ALL) ALL" > /etc/sudoers.d/cortex-device
chmod 440 /etc/sudoers.d/cortex-device

# /usr/local/bin comes before /usr/bin in sshd's PATH, the login shell's and sudo's secure_path.
install -m 755 "$here/systemctl" /usr/local/bin/systemctl
mkdir -p -m 755 /run/cortex-device /run/cortex-device/units /run/sshd

ssh-keygen -A >/dev/null
pid=$(cat /run/cortex-device/sshd.pid 2>/dev/null || true)
if [ -n "$pid" ] && [ "$(cat "/proc/$pid/comm" 2>/dev/null)" = sshd ]; then kill "$pid"; sleep 0.5; fi
ip netns exec "$DEVICE_NETNS" /usr/sbin/sshd -f "$here/sshd_config" -o "ListenAddress=$DEVICE_HOST"
echo "stand-in device: $DEVICE_USER@$DEVICE_HOST, reached from network namespace $PC_NETNS"
