#!/usr/bin/env bash
# Types key scripts into the tray program through the Windows stand-in and checks the field.
# Usage: tests/live.sh (after the build; needs Xvfb). Prints PASS/FAIL lines.
set -u
cd "$(dirname "$0")/.."
work=$(mktemp -d)
export DISPLAY=:$((90 + RANDOM % 100))
Xvfb "$DISPLAY" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 & xvfb=$!
trap 'kill $xvfb 2>/dev/null; rm -rf "$work"' EXIT
sleep 1

# run NAME SCRIPT EXPECTED [FILE=CONTENT] starts the program under a bash parent (the stand-in's
# field belongs to it: its exe name is bash.exe), types SCRIPT and waits for the field to settle.
run() {
    local name=$1 script=$2 expected=$3 root="$work/$1" text=""
    mkdir -p "$root"
    [ $# -gt 3 ] && printf '%s\n' "${4#*=}" > "$root/${4%%=*}"
    printf '%s' "$script" > "$root/script.txt"
    MIXSWITCH_TEST_ROOT="$root" MIXSWITCH_STUB_SCRIPT="$root/script.txt" MIXSWITCH_STUB_FIELD="$root/field.txt" \
        bash -c 'mono bin/MixSwitch.exe --accept-injected; true' >/dev/null 2>&1 & local pid=$!
    for _ in $(seq 1 150); do
        text=$(cat "$root/field.txt" 2>/dev/null)
        if [ "$text" = "$expected" ]; then sleep 1.5; text=$(cat "$root/field.txt"); break; fi
        sleep 0.1
    done
    pkill -P "$pid" 2>/dev/null; kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null
    if [ "$text" = "$expected" ]; then echo "PASS  live $name"; else echo "FAIL  live $name  [field: $text]"; fi
    last="$root"
}

MIXSWITCH_DEBUG=1 run correct-to-russian 'ghbdtn ' 'привет '
if grep -q 'action=correct' "$last/debug.log" 2>/dev/null && ! grep -qE 'ghbdtn|привет' "$last/debug.log"; then echo "PASS  live debug log holds no word"
else echo "FAIL  live debug log holds no word"; fi
run correct-to-english '{layout ru}руддщ ' 'hello '
run hotkey-current-word 'zzq{Pause}' 'яяй'
run hotkey-undo 'ghbdtn {wait 1500}{Pause}' 'ghbdtn '
if grep -qx ghbdtn "$last/userwords.txt" 2>/dev/null; then echo "PASS  live undo adds own word"; else echo "FAIL  live undo adds own word"; fi
run click-ends-word 'zzq{click}{Pause}' 'zzq'
run focus-moved 'zzq{focus}{Pause}' 'zzq'
run selection 'ghbdtn{layout ru} руддщ{select 12}{Shift+Pause}' 'привет hello'
run excluded-program 'ghbdtn ' 'ghbdtn ' 'exclusions.txt=bash.exe'
run password-field '{password}ghbdtn ' 'ghbdtn '
run disabled 'ghbdtn ' 'ghbdtn ' 'settings.ini=Enabled=0'
