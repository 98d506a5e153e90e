#!/bin/bash
# Starts the HTTPS stand-in (server.py beside this script) in the background on 127.0.0.1:443 over the
# stand-in root named by AZURE_STANDIN_ROOT. It makes a local CA and a certificate for the served hosts
# (once, kept in $STANDIN_STATE), has the system and Mono trust the CA, and points the hosts' names at
# 127.0.0.1 in /etc/hosts. Run twice over one root it leaves the running server; over another root it
# restarts it. Stop it with: kill $(cat $STANDIN_STATE/server.pid)
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(mkdir -p "${AZURE_STANDIN_ROOT:?AZURE_STANDIN_ROOT names no stand-in root}" && cd "$AZURE_STANDIN_ROOT" && pwd)
state=${STANDIN_STATE:-/tmp/https-standin}
hosts="login.windows.net ussouthcentral.services.azureml.net"
mkdir -p "$state" && cd "$state"
if [ ! -f server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Azure stand-in CA" -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=login.windows.net" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $hosts | sed 's/,$//')" > san.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out server.pem 2>/dev/null
fi
if [ -d /usr/local/share/ca-certificates ] && ! cmp -s ca.pem /usr/local/share/ca-certificates/azure-standin-ca.crt; then
  cp ca.pem /usr/local/share/ca-certificates/azure-standin-ca.crt && update-ca-certificates >/dev/null 2>&1 || true
fi
cert-sync --user ca.pem >/dev/null
for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]].*\b$host\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
if [ -f server.pid ] && kill -0 "$(cat server.pid)" 2>/dev/null; then
  [ "$(cat server.root)" = "$root" ] && exit 0
  kill "$(cat server.pid)" && sleep 1
fi
nohup python3 "$here/server.py" "$root" server.pem server.key 443 > server.log 2>&1 &
echo $! > server.pid && echo "$root" > server.root
for i in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0
  sleep 0.1
done
echo "HTTPS stand-in did not start, see $state/server.log" >&2 && exit 1
