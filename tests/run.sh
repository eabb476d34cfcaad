#!/usr/bin/env bash
# Builds PowerDesktop.exe, runs each self-test suite under Xvfb and prints PASS/FAIL per suite,
# then "N passed, N failed". Exits non-zero if any failed.
set -uo pipefail
cd "$(dirname "$0")/.."
for p in PowerDesktop GardenPet; do
  dotnet build $p/$p.csproj -c Release -v q -nologo >/tmp/power-build.log 2>&1 || { cat /tmp/power-build.log; echo "0 passed, 1 failed"; exit 1; }
done
dotnet build stubs/server -c Release -v q -nologo >/tmp/power-build.log 2>&1 || { cat /tmp/power-build.log; echo "0 passed, 1 failed"; exit 1; }
exe=out/PowerDesktop/PowerDesktop.exe
# The stand-in server (stubs/server) on free loopback ports; it writes a connection file per
# wire-test account into $conn.
bash stubs/server/setup.sh >/dev/null
conn=$(mktemp -d)
dotnet stubs/server/bin/Release/net10.0/PowerServer.dll --http-port 0 --https-port 0 --connections "$conn" >/tmp/power-server.log 2>&1 & server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 60); do grep -q "PowerServer listening" /tmp/power-server.log && break; sleep 0.5; done
passed=0; failed=0
result() { if [ "$2" = 0 ]; then echo "PASS $1"; passed=$((passed+1)); else echo "FAIL $1: $3"; failed=$((failed+1)); fi; }
# One suite: PowerDesktop.exe --self-test NAME [ARG...] prints its PASS line or the failure.
suite() {
  local out rc
  out=$(cd /tmp && HOME=$(mktemp -d) timeout 300 xvfb-run -a mono "$OLDPWD/$exe" --self-test "$@" 2>&1); rc=$?
  result "$1" $rc "$(echo "$out" | grep -m1 -E 'FAIL|Exception' || echo "exit $rc: $(echo "$out" | tail -n 3)")"
}
for s in brain hammer-behavior dialogue drag-facing speech sprites renderers garden-main garden-catalog messenger-session messenger emoji-picker chat-switch chat-boss gift-cards chat-battle-invite; do suite $s; done
# The server writes the messenger and battle fixtures once it listens: wait for the last ones.
for i in $(seq 120); do [ -f "$conn/messenger/group-fixture.json" ] && [ -f "$conn/battle/effects/showcase.json" ] && break; sleep 0.5; done
# GroupChatTests reads group-fixture.json beside the exe (three friends on the live server).
cp "$conn/messenger/group-fixture.json" out/PowerDesktop/ && suite group-chat
for s in run management hatch batch catalog fusion controls performance dispatch kof cues wild; do
  BATTLE_TEST_CONNECTION="$conn/battle/$s/battle-test-connection.json" suite battle-$s
done
BATTLE_FX_TEST_ROOT="$conn/battle/effects" suite battle-effects
# The update download (resume, retries, hash) against a fake handler; it writes under the folder given.
suite update-download "$(mktemp -d)"
# The garden prototype: GardenPet.exe FLAG [FILE] exits 0, or 1 with its error in
# playground/garden-error.log.
garden() {
  local name=$1 rc; shift; rm -f playground/garden-error.log
  HOME=$(mktemp -d) timeout 300 xvfb-run -a mono out/GardenPet/GardenPet.exe "$@" >/dev/null 2>&1; rc=$?
  result "$name" $rc "$(head -c 400 playground/garden-error.log 2>/dev/null)"
}
garden garden-self-test --self-test
garden garden-ui-test --ui-test
garden garden-authority-wire --authority-test "$conn/garden/authority/garden-test-connection.json"
garden garden-catalog-wire --catalog-authority-test "$conn/garden/catalog/garden-test-connection.json"
suite garden-fertilizer-wire "$conn/garden/fertilizer/garden-test-connection.json"
# The pet starts, stays up and closes cleanly: a start under Xvfb that is still running after a
# few seconds, with its assets verified first.
out=$(timeout 60 xvfb-run -a mono $exe --verify-assets 2>&1); result verify-assets $? "$out"
# ... and refused (non-zero) by a copy with one asset missing, as a staged update would be.
copy=$(mktemp -d); cp -r out/PowerDesktop/. "$copy"; rm "$copy/assets/power-atlas.png"
timeout 60 xvfb-run -a mono "$copy/PowerDesktop.exe" --verify-assets >/dev/null 2>&1; rc=$?
[ $rc = 1 ]; result verify-assets-missing $? "exit $rc without assets/power-atlas.png"
home=$(mktemp -d); (HOME=$home timeout 20 xvfb-run -a mono $exe >/tmp/power-start.log 2>&1) & pid=$!
sleep 12; if kill -0 $pid 2>/dev/null; then result start 0; else result start 1 "$(tail -n 5 /tmp/power-start.log)"; fi
wait $pid 2>/dev/null
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
