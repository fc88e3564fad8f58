#!/bin/sh
# Starts or stops the panel stand-in (the service's backend). "start" (the default) builds it and
# (re)starts it in the background, waits until it answers and prints the CA path; "stop" ends it.
# Further arguments go to the panel: --port N, --data DIR, --release-dir DIR --release-version X.Y.Z
# [--installer FILE] [--release-notes TEXT], --log-limit BYTES.
set -e
here=$(cd "$(dirname "$0")" && pwd)
action=start; case $1 in start|stop) action=$1; shift ;; esac
data=${QUARIREL_PANEL_DATA:-/tmp/quarirel-panel}; port=${QUARIREL_PANEL_PORT:-8443}; prev=
for a in "$@"; do case $prev in --data) data=$a ;; --port) port=$a ;; esac; prev=$a; done
if [ -f "$data/panel.pid" ]; then
  pid=$(cat "$data/panel.pid")
  if kill "$pid" 2>/dev/null; then for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done; fi
  rm -f "$data/panel.pid"
fi
[ $action = stop ] && exit 0
mkdir -p "$data"
dotnet build "$here/Panel.csproj" -c Release -o "$here/bin/out" --nologo >"$data/build.log" 2>&1 || { cat "$data/build.log"; exit 1; }
QUARIREL_PANEL_DATA=$data QUARIREL_PANEL_PORT=$port nohup dotnet "$here/bin/out/QuarirelPanel.dll" "$@" >"$data/panel.log" 2>&1 &
pid=$!; echo $pid >"$data/panel.pid"
for i in $(seq 1 120); do
  if [ -f "$data/ca.pem" ] && curl -sf --cacert "$data/ca.pem" "https://localhost:$port/s.json" >/dev/null 2>&1; then
    # Mono's TLS trusts the panel only once its test CA is in the user's store. cert-sync makes
    # that store equal to the bundle, so the CAs already there (other data folders) go in too.
    { cat "$HOME"/.config/.mono/new-certs/Trust/*.0 2>/dev/null || true; cat "$data/ca.pem"; } >"$data/trust.pem"
    cert-sync --quiet --user "$data/trust.pem" >/dev/null
    echo "panel: https://localhost:$port (pid $pid, log $data/panel.log, CA $data/ca.pem trusted)"
    exit 0
  fi
  kill -0 $pid 2>/dev/null || { cat "$data/panel.log"; rm -f "$data/panel.pid"; exit 1; }
  sleep 0.5
done
echo "panel did not answer within 60 s; see $data/panel.log" >&2; exit 1
