#!/usr/bin/env bash
# Installs what is missing, builds MixSwitch (language packs, Windows stand-in, MixSwitch.exe),
# runs the self-test on a corpus made from Debian texts and the scripts under tests/.
set -u
cd "$(dirname "$0")/.."
packages="mono-runtime libmono-system-windows-forms4.0-cil libmono-system-drawing4.0-cil libmono-system-io-compression4.0-cil
  libgdiplus xvfb xauth xclip imagemagick gcc hunspell-ru hunspell-en-us hunspell-tools fortunes fortunes-ru"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null || { echo "package install failed"; exit 1; }
fi
dotnet build -nologo -v q MixSwitch.csproj || { echo "0 passed, 1 failed"; exit 1; }

out=$(mktemp -d)
bash tests/make-corpus.sh "$out" || { echo "0 passed, 1 failed"; exit 1; }
mono bin/MixSwitch.exe --selftest "$out"
log="$out/selftest.log"
grep -E '^(FAIL|METRIC)' "$log"
summary=$(grep -E '^CHECKS=' "$log")
checks=$(echo "$summary" | sed -E 's/CHECKS=([0-9]+).*/\1/'); failures=$(echo "$summary" | sed -E 's/.*FAILURES=([0-9]+).*/\1/')
[ -n "$summary" ] || { checks=1; failures=1; }
echo "self-test: $summary"
for script in tests/live.sh tests/modes.sh; do
    results=$(bash "$script")
    echo "$results" | grep -E '^FAIL'
    checks=$((checks + $(echo "$results" | grep -cE '^(PASS|FAIL)')))
    failures=$((failures + $(echo "$results" | grep -cE '^FAIL')))
done
echo "$((checks - failures)) passed, $failures failed"
[ "$failures" -eq 0 ]
