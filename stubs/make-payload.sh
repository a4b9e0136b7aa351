#!/bin/sh
# Stand-in for a dev checkout of the co-op mod, written for this project: lays out in a temp folder
# a copy of the launcher build with socket_files/ above it, a game root holding DD2.exe and the
# stand-in mod scripts (stubs/coop-mod) in reframework/autorun, and a HOME whose launcher settings
# point at that game root; runs the launcher's --gen-payload there, then puts the payload folder
# beside the given launcher build, where a player's launcher has it.
# Usage: stubs/make-payload.sh <launcher build folder> [version]
set -eu
[ $# -ge 1 ] || { echo "usage: $0 <launcher build folder> [version]" >&2; exit 2; }
build=$(cd "$1" && pwd)
version=${2:-$(date +%Y-%m-%d)}
mod=$(cd "$(dirname "$0")/coop-mod" && pwd)
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

mkdir -p "$tmp/checkout" "$tmp/game/reframework" "$tmp/home/.local/share/DD2gether"
cp -r "$build" "$tmp/checkout/launcher"
rm -rf "$tmp/checkout/launcher/payload"
cp -r "$mod/socket_files" "$tmp/checkout/socket_files"
cp -r "$mod/autorun" "$tmp/game/reframework/autorun"
printf 'Placeholder for DD2.exe, written for this project.\n' > "$tmp/game/DD2.exe"
printf '{ "dd2_root": "%s" }\n' "$tmp/game" > "$tmp/home/.local/share/DD2gether/settings.json"

HOME="$tmp/home" XDG_DATA_HOME= dotnet "$tmp/checkout/launcher/DD2CoopLauncher.App.dll" --gen-payload "$version"
rm -rf "$build/payload"
cp -r "$tmp/checkout/launcher/payload" "$build/payload"
echo "$build/payload"
