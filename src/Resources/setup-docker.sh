#!/usr/bin/env bash
# Installs the FenmeNo plug-in update helper on a Linux Docker host, once, as root: module-update.py,
# a one-shot service that runs it and a systemd path unit that starts that service whenever the
# plug-in puts a request into the bridge inbox. It enrolls the helper (bridge enrollment.json) unless
# an enrollment is already there. It does not restart the host.
#
# host-plugin-dir is the host's plug-in folder as seen on this machine, host-bridge-dir the bridge
# folder (mounted into the container as <plug-in folder>/module-update), native-inbox and
# native-outbox its inbox and outbox folders here, uid and gid those of the host process in the
# container, web-port the port of its web API on 127.0.0.1.
set -euo pipefail

fail() { echo "setup-docker.sh: $*" >&2; exit 1; }
[ "$#" -eq 8 ] || { echo "usage: setup-docker.sh container-ID host-plugin-dir host-bridge-dir native-inbox native-outbox uid gid web-port" >&2; exit 2; }
container=$1 plugin_dir=$2 bridge_dir=$3 inbox=$4 outbox=$5 uid=$6 gid=$7 port=$8

[ "$(id -u)" -eq 0 ] || fail "run as root"
[[ $container =~ ^[A-Za-z0-9][A-Za-z0-9_.-]*$ ]] || fail "invalid container-ID"
# The values go into a unit file as they are, so only plain absolute paths are taken.
for dir in "$plugin_dir" "$bridge_dir" "$inbox" "$outbox"; do
  [[ $dir =~ ^/[A-Za-z0-9_./-]*$ ]] || fail "not a plain absolute path: $dir"
done
[[ $uid =~ ^[0-9]+$ && $gid =~ ^[0-9]+$ && $port =~ ^[1-9][0-9]{0,4}$ ]] && (( port < 65536 )) \
  || fail "uid, gid and web-port must be numbers"
python=$(command -v python3) || fail "Python 3.11+ is required"
"$python" -c 'import sys; sys.exit(sys.version_info < (3, 11))' || fail "Python 3.11+ is required"
command -v systemctl >/dev/null || fail "systemd is required"
command -v docker >/dev/null || fail "Docker is required"
docker inspect --type container "$container" >/dev/null || fail "no container $container"
[ -f "$plugin_dir/GizmoV3.Plugin.FenmeNo.dll" ] || fail "GizmoV3.Plugin.FenmeNo.dll is not in $plugin_dir"

here=$(cd "$(dirname "$0")" && pwd)
lib=/usr/local/lib/fenmeno-module-update
install -d -m 0755 "$lib"
install -m 0755 "$here/module-update.py" "$lib/module-update.py"
install -d -o "$uid" -g "$gid" -m 0755 "$bridge_dir" "$inbox" "$outbox"

if [ ! -s "$bridge_dir/enrollment.json" ]; then
  "$python" - "$bridge_dir/enrollment.json" "$uid" "$gid" <<'EOF'
import json, os, secrets, sys, uuid
path, uid, gid = sys.argv[1], int(sys.argv[2]), int(sys.argv[3])
body = {"schema": 1, "id": str(uuid.uuid4()), "platform": "linux-docker", "helperVersion": "0.1.0", "secretHex": secrets.token_hex(32)}
with os.fdopen(os.open(path + ".tmp", os.O_WRONLY | os.O_CREAT | os.O_TRUNC, 0o640), "w") as stream:
    json.dump(body, stream)
os.chown(path + ".tmp", uid, gid)
os.replace(path + ".tmp", path)
EOF
fi

cat > /etc/systemd/system/fenmeno-module-update.service <<EOF
[Unit]
Description=FenmeNo plug-in update helper (one shot)
After=docker.service

[Service]
Type=oneshot
ExecStart=$python $lib/module-update.py $container $plugin_dir $bridge_dir $inbox $outbox $uid $gid $port
EOF

cat > /etc/systemd/system/fenmeno-module-update.path <<EOF
[Unit]
Description=Starts the FenmeNo plug-in update helper on a new request

[Path]
PathChanged=$inbox
Unit=fenmeno-module-update.service

[Install]
WantedBy=paths.target
EOF

systemctl daemon-reload
systemctl enable --now fenmeno-module-update.path
echo "FenmeNo update helper installed; requests in $inbox start it."
