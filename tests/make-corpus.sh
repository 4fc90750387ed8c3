#!/bin/sh
# Makes the self-test corpus in DIR/corpus from fortune texts that the language packs do not count
# (tools/PackBuilder holds the same list): every fourth fortune goes to check, the others to tune.
# Attribution lines ("-- name") are left out, as in the packs' counts.
set -e
out="${1:?usage: make-corpus.sh DIR}/corpus"
src=/usr/share/games/fortunes
mkdir -p "$out/tune" "$out/check"
for pair in ru-knowledge:ru/knowledge ru-politics:ru/polit ru-books:ru/book en-literature:literature en-science:science en-wisdom:wisdom; do
    name=${pair%%:*}
    awk -v tune="$out/tune/$name.txt" -v check="$out/check/$name.txt" '
        /^%$/ { n++; next }
        /^[ \t]*--/ { next }
        { print > (n % 4 == 3 ? check : tune) }' "$src/${pair#*:}"
done
