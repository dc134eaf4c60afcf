#!/usr/bin/env bash
# Starts a slapd of its own (Debian's slapd binary, not its default instance) on ldap://127.0.0.1:<port, 3389>,
# with its config and data in a folder of its own (BACKEND_SLAPD_DIR, default /tmp/backend-slapd-<port>), loaded
# afresh with users.ldif. Stop it with: kill $(cat <that folder>/slapd.pid)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-3389}
dir=${BACKEND_SLAPD_DIR:-/tmp/backend-slapd-$port}
if [ -f "$dir/slapd.pid" ] && kill -0 "$(cat "$dir/slapd.pid")" 2>/dev/null; then
  kill "$(cat "$dir/slapd.pid")"
  for i in $(seq 1 20); do kill -0 "$(cat "$dir/slapd.pid" 2>/dev/null)" 2>/dev/null || break; sleep 0.5; done
fi
rm -rf "$dir"
mkdir -p "$dir/data"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
pidfile $dir/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=org"
directory $dir/data
access to attrs=userPassword by anonymous auth by * none
access to * by * read
CONF
slapadd -q -f "$dir/slapd.conf" -l "$here/users.ldif"
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in $(seq 1 20); do ldapsearch -x -H "ldap://127.0.0.1:$port/" -s base -b "" >/dev/null 2>&1 && exit 0; sleep 0.5; done
echo "slapd did not answer on 127.0.0.1:$port" >&2
exit 1
