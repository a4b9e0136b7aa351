#!/bin/sh
# Stand-in for a Steam install of the game, written for this project: lays out under a HOME the
# Steam folders the launcher looks in (SteamDiscovery), with the game stand-in of stubs/DD2 as
# steamapps/common/Dragons Dogma 2/DD2.exe, a placeholder dinput8.dll, reframework/, and the
# account's empty save folder userdata/<account>/2054970/remote/win64_save.
# Usage: stubs/make-fake-install.sh <home> <SteamID64>
# The stand-in game is then started as DD2.exe with STEAM_STUB_ID=<SteamID64>, and played by
# writing lines to control.txt in the game folder (see stubs/DD2/Program.cs).
set -eu
[ $# -eq 2 ] || { echo "usage: $0 <home> <SteamID64>" >&2; exit 2; }
home=$1
account=$(($2 - 76561197960265728))
[ "$account" -gt 0 ] || { echo "not an individual SteamID64: $2" >&2; exit 2; }
stubs=$(cd "$(dirname "$0")" && pwd)
steam="$home/.local/share/Steam"
game="$steam/steamapps/common/Dragons Dogma 2"

mkdir -p "$game/reframework/autorun" "$game/reframework/data" "$steam/userdata/$account/2054970/remote/win64_save"
# The stand-in's apphost runs DD2.dll beside it whatever its own name is, so the process is DD2.exe.
dotnet build "$stubs/DD2/DD2.csproj" -nologo -v q -o "$game" >/dev/null
mv -f "$game/DD2" "$game/DD2.exe"
printf 'Placeholder for REFramework (dinput8.dll), written for this project: the game stand-in loads nothing.\n' > "$game/dinput8.dll"
cat > "$steam/steamapps/libraryfolders.vdf" <<EOF
"libraryfolders"
{
	"0"
	{
		"path"		"$steam"
		"apps"
		{
			"2054970"		"0"
		}
	}
}
EOF
cat > "$steam/steamapps/appmanifest_2054970.acf" <<EOF
"AppState"
{
	"appid"		"2054970"
	"installdir"		"Dragons Dogma 2"
}
EOF
echo "$game"
