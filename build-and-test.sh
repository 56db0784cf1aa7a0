#!/usr/bin/env bash
# Builds every part and runs all tests; installs what a new machine lacks (Debian packages).
set -eu
cd "$(dirname "$0")"
need=()
for p in mono-complete xvfb rabbitmq-server sqlite3 iproute2; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
# The WinForms programs need an X display: the tests run inside Xvfb.
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test ElevatorAccess.sln "$@"
