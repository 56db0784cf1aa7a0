#!/usr/bin/env bash
# Builds every part and runs all tests; installs what a new machine lacks (Debian packages).
# The tests run in a loopback-only network namespace with their own RabbitMQ server, so every
# packet and message stays on this machine.
set -eu
cd "$(dirname "$0")"
if [ -z "${IN_TEST_NETNS:-}" ]; then
  need=()
  for p in mono-complete xvfb rabbitmq-server sqlite3 iproute2; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
  done
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
  fi
  # Debian starts a RabbitMQ service on install; the tests run their own.
  service rabbitmq-server stop >/dev/null 2>&1 || true
  dotnet build ElevatorAccess.sln
  exec unshare -n env IN_TEST_NETNS=1 bash "$0" "$@"
fi

ip link set lo up
export RABBITMQ_NODENAME=rabbit@localhost
export MONO_MESSAGING_PROVIDER=Mono.Messaging.RabbitMQ.RabbitMQMessagingProvider,Mono.Messaging.RabbitMQ
setsid rabbitmq-server >/tmp/rabbitmq-tests.log 2>&1 &
trap 'rabbitmqctl -n rabbit@localhost stop >/dev/null 2>&1; epmd -kill >/dev/null 2>&1; kill ${xvfb:-} 2>/dev/null || true' EXIT
for i in $(seq 90); do
  rabbitmqctl -n rabbit@localhost await_startup >/dev/null 2>&1 && break
  sleep 1
done
# The WinForms programs need an X display: the tests run inside Xvfb, on the free display
# that it names (-displayfd) once it is ready; if it does not start, its own words say why.
Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3>/tmp/xvfb-tests.display >/tmp/xvfb-tests.log 2>&1 &
xvfb=$!
for i in $(seq 30); do
  [ -s /tmp/xvfb-tests.display ] && break
  kill -0 $xvfb 2>/dev/null || break
  sleep 1
done
[ -s /tmp/xvfb-tests.display ] || { cat /tmp/xvfb-tests.log; echo "Xvfb did not start" >&2; exit 1; }
DISPLAY=:$(cat /tmp/xvfb-tests.display) dotnet test ElevatorAccess.sln --no-build "$@"
