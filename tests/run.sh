#!/bin/sh
# Runs the service twice in a fresh TMPDIR and checks what it prints.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q >/dev/null || exit 1
pass=0
fail=0

# check NAME TEST...
check() {
	name=$1
	shift
	if [ "$@" ]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAILED: $name"; fi
}

# start MASK SLOT DEVICE...
start() {
	export TMPDIR="$(mktemp -d)"
	printf "$1" >"$TMPDIR/UDMMemMap"
	printf "$2" >"$TMPDIR/UDMMemWnd"
	shift 2
	printf '%s\n' "$@" >"$TMPDIR/UDMDevices"
	sleep 8 | timeout 30 dotnet run --no-build --project src >"$TMPDIR/out"
	check "stops with exit code 0" $? = 0
	cat "$TMPDIR/out"
}

lines() {
	grep -cxF "$1" "$TMPDIR/out"
}

start '\377\377\0\0' '\5\0\0\0' 'USB\A\1' 'HID\B\2' 'USB\C\3'
check "policy 65535 is configured" "$(lines 'Provider available: True, USB monitor configured: True')" = 1
check "scan" "$(lines 'USB event 7: USB\A\1;USB\C\3')" = 1
check "driver event fires once" "$(grep -c '^USB event 5: ' "$TMPDIR/out")" = 1
check "driver event consumed" "$(od -An -tu4 "$TMPDIR/UDMMemWnd" | tr -d ' ')" = 0
check "no game device" "$(grep -c '^USB event 32768: ' "$TMPDIR/out")" = 0

start '\376\377\0\0' '\6\0\0\0' 'HID\B&IG_00\2'
check "policy 65534 is not configured" "$(lines 'Provider available: True, USB monitor configured: False')" = 1
check "scan without USB devices" "$(lines 'USB event 7: ')" = 1
check "game device" "$(lines 'USB event 32768: HID\B&IG_00\2')" -ge 1

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
