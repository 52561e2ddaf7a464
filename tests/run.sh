#!/usr/bin/env bash
# Runs the built updater under Xvfb against stubs/host.sh, each case in a fresh folder.
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
host=http://127.0.0.1:$port/
Xvfb -displayfd 3 -screen 0 800x600x24 3> "$work/display" 2> /dev/null & xvfb=$!
bash "$root/stubs/host.sh" "$port" > /dev/null 2>&1 & server=$!
trap 'kill $xvfb $server; rm -rf "$work"' EXIT
for i in $(seq 150); do [ -s "$work/display" ] && curl -sf "$host" > /dev/null && break; sleep 0.2; done
export DISPLAY=:$(cat "$work/display")
passed=0 failed=0

# Starts the updater in a new folder $work/$1 (made by the caller) with the host $2, in the background.
start() {
	(cd "$work/$1" && WFUPDATER_WEBSITE=$2 exec timeout 60 mono "$root/src/bin/Debug/net48/wfupdater.exe" > "$work/$1.out" 2>&1) & updater=$!
}

# Every file in folder $1 equals the host's, and all 15 libraries, platforms/qwindows.dll and the application are there.
all_from_host() {
	local count=0 file
	for file in $(cd "$work/$1" && ls *.dll platforms/*.dll *.exe); do
		[ "$(md5sum < "$work/$1/$file" | cut -d' ' -f1)" = "$(curl -s "$host${file%.*}.md5")" ] || return 1
		count=$((count + 1))
	done
	[ $count = 17 ]
}

check() {
	if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

# Waits up to 50 s for a visible window named $1 and prints its id.
window() {
	for i in $(seq 100); do
		xdotool search --onlyvisible --name "$1" | head -1 | grep . && return
		sleep 0.5
	done
}

# Asks window $1 to close, as a window manager does when a person closes it (WM_DELETE_WINDOW).
close() {
	python3 - "$1" <<'PY'
import ctypes, sys
x = ctypes.CDLL('libX11.so.6')
x.XOpenDisplay.restype = ctypes.c_void_p
display = ctypes.c_void_p(x.XOpenDisplay(None))
window = int(sys.argv[1])
# A ClientMessage laid out in the 24 longs of an XEvent: type, serial, send_event, display, window, message_type, format, data.
event = (ctypes.c_long * 24)(33, 0, 0, 0, window, x.XInternAtom(display, b'WM_PROTOCOLS', 0), 32, x.XInternAtom(display, b'WM_DELETE_WINDOW', 0))
x.XSendEvent(display, ctypes.c_ulong(window), 0, 0, event)
x.XFlush(display)
PY
}

ran() {
	grep -q "Stand-in application ran." "$work/$1.out"
}

mkdir "$work/empty"
start empty "$host"
wait $updater
check "empty folder: updater exits by itself" [ $? = 0 ]
check "empty folder: every file fetched from the host" all_from_host empty
check "empty folder: application launched" ran empty

mkdir "$work/unreachable"
start unreachable http://127.0.0.1:1/
button=$(window '^OK$')
check "host unreachable: error dialog shown" [ -n "$button" ]
xdotool mousemove --window "$button" 5 5 click 1
wait $updater
check "host unreachable: updater exits after OK" [ $? = 0 ]
check "host unreachable: nothing launched or left" [ -z "$(ls -A "$work/unreachable")" ]

mkdir "$work/outdated"
echo damaged > "$work/outdated/Qt5Core.dll"
echo outdated > "$work/outdated/AeroGen.exe"
start outdated "$host"
wait $updater
check "damaged library and outdated application: replaced" all_from_host outdated
check "damaged library and outdated application: application launched" ran outdated

mkdir "$work/closed"
start closed "$host"
close "$(window '^AeroGen updater$')"
wait $updater
check "window closed while updating: updater exits without error" [ $? = 0 ]

echo "$passed passed, $failed failed"
[ $failed = 0 ]
