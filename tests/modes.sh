#!/usr/bin/env bash
# Runs the command-line modes and checks what they wrote. Prints PASS/FAIL lines.
set -u
cd "$(dirname "$0")/.."
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
check() { if eval "$2"; then echo "PASS  mode $1"; else echo "FAIL  mode $1"; fi; }

mono bin/MixSwitch.exe --make-ico "$work/MixSwitch.ico"
check make-ico '[ "$(identify "$work/MixSwitch.ico" 2>/dev/null | wc -l)" -ge 2 ]'
mono bin/MixSwitch.exe --dump-help "$work/help"
check dump-help 'grep -q "0.2.0" "$work"/help/*ru* && grep -q "0.2.0" "$work"/help/*en*'
mono bin/MixSwitch.exe --dump-sounds "$work/sounds"
check dump-sounds '[ "$(ls "$work"/sounds/*.wav | wc -l)" -eq 10 ] && [ "$(head -c 4 "$work/sounds/01-click.wav")" = RIFF ]'
xvfb-run -a -s "-screen 0 1280x1024x24" mono bin/MixSwitch.exe --dump-ui "$work/ui"
check dump-ui '[ "$(ls "$work"/ui/*.png 2>/dev/null | wc -l)" -ge 10 ]'
