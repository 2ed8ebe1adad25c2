#!/usr/bin/env bash
# Stand-in for the Dataverse Web API and Microsoft Entra sign-in, used only for local runs and tests (see README).
# Usage: stubs/Dataverse/with-standin.sh <command...>
# Starts the built stand-in (run `dotnet build` first) on a free port, exports HTTPS_PROXY, SSL_CERT_FILE and an empty NO_PROXY,
# runs the command, stops the stand-in and exits with the command's code.
set -u
here="$(cd "$(dirname "$0")" && pwd)"
dll="$(ls -t "$here"/bin/*/net10.0/dataverse-standin.dll 2>/dev/null | head -n 1)"
[ -n "$dll" ] || { echo "with-standin: build the stand-in first (dotnet build)" >&2; exit 1; }
work="$(mktemp -d)"
dotnet "$dll" 0 "$work/ca.pem" >"$work/settings" &
pid=$!
stop() { kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null; rm -rf "$work"; }
for _ in $(seq 1 300); do
  grep -q '^SSL_CERT_FILE=' "$work/settings" 2>/dev/null && break
  kill -0 "$pid" 2>/dev/null || { stop; echo "with-standin: the stand-in did not start" >&2; exit 1; }
  sleep 0.1
done
grep -q '^SSL_CERT_FILE=' "$work/settings" || { stop; echo "with-standin: the stand-in did not get ready" >&2; exit 1; }
export HTTPS_PROXY="$(sed -n 's/^HTTPS_PROXY=//p' "$work/settings")" SSL_CERT_FILE="$(sed -n 's/^SSL_CERT_FILE=//p' "$work/settings")" NO_PROXY=
export https_proxy="$HTTPS_PROXY" no_proxy=
"$@"
code=$?
stop
exit $code
