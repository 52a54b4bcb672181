#!/usr/bin/env bash
# Builds the stand-in Cortex server's package (not the real one): cortex_<version>_<arch>.deb,
# with arch this machine's dpkg architecture, holding /opt/cortex/main and cortex.service.
# Usage: build-deb.sh [OUTDIR [VERSION]]; OUTDIR defaults to src/bin/Debug, the parent of the
# exe's folder, which the Install tab searches.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here/../../src/bin/Debug}
version=${2:-1.0.0}
arch=$(dpkg --print-architecture)
root=$(mktemp -d); chmod 755 "$root"
trap 'rm -rf "$root"' EXIT

install -D -m 755 "$here/main" "$root/opt/cortex/main"
install -D -m 644 "$here/cortex.service" "$root/lib/systemd/system/cortex.service"
mkdir -p "$root/DEBIAN" "$out"
cat > "$root/DEBIAN/control" <<CONTROL
Package: cortex
Version: $version
Architecture: $arch
Maintainer: Cortex Device Manager developers <root@localhost>
Depends: python3
Description: Cortex server (stand-in for the tests of Cortex Device Manager)
CONTROL
printf '#!/bin/sh\nsystemctl enable --now cortex.service >/dev/null 2>&1 || true\n' > "$root/DEBIAN/postinst"
printf '#!/bin/sh\nsystemctl stop cortex.service >/dev/null 2>&1 || true\n' > "$root/DEBIAN/prerm"
# A purge takes the server's state (settings, auth.json) with it.
printf '#!/bin/sh\n[ "$1" != purge ] || rm -rf /opt/cortex\n' > "$root/DEBIAN/postrm"
chmod 755 "$root/DEBIAN/postinst" "$root/DEBIAN/prerm" "$root/DEBIAN/postrm"
dpkg-deb --root-owner-group --build "$root" "$out/cortex_${version}_${arch}.deb"
