#!/bin/bash
# Stand-in of Poly video endpoints over SSH for DorviLia: starts Debian's sshd (apt-get install openssh-server) on
# 127.0.0.1:22 (the port PolySSHClient's SshClient uses) with its own config, where every login runs poly-shell.sh.
# Each "user:password" argument makes (or updates) a local user that stands for one Poly endpoint; point an
# endpoint's address at 127.0.0.1 and its credentials at that user.
#   bash stubs/PolySsh/start.sh poly1:secret [poly2:secret ...]      (as root; stop it with: kill $(cat /tmp/poly-ssh/sshd.pid))
set -euo pipefail
dir="${POLY_SSH_DIR:-/tmp/poly-ssh}"
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$dir/state" /run/sshd
chmod 1777 "$dir/state"
[ -f "$dir/host_ed25519" ] || ssh-keygen -q -t ed25519 -N "" -f "$dir/host_ed25519"
for pair in "$@"; do
    user="${pair%%:*}"
    id "$user" > /dev/null 2>&1 || useradd -M -s /bin/bash "$user"
    echo "$pair" | chpasswd
done
cat > "$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 22
HostKey $dir/host_ed25519
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
UsePAM no
PermitRootLogin no
AllowTcpForwarding no
X11Forwarding no
ForceCommand $here/poly-shell.sh $dir/state
CONF
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
echo "Poly SSH stand-in on 127.0.0.1:22 (config $dir/sshd_config, pid $(cat "$dir/sshd.pid" 2>/dev/null || echo starting))"
