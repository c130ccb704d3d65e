#!/bin/bash
# Starts Program on Linux under Mono and Xvfb with its stand-ins (all in stubs/): builds Program.exe,
# puts it in run/ beside the WebView2 stand-in assemblies, the kernel32 stand-in and its dllmap
# config, starts the Steam stand-in and points Program at it. Program runs in the caller's folder
# and prints the page's address; open it in a browser. Settings: WEBVIEW2_PORT (8770), STEAM_PORT
# (8771), STEAM_DATA (stubs/steam-players.json).
set -e
repo=$(cd "$(dirname "$0")/.." && pwd)
run=$repo/run
mkdir -p "$run"
dotnet build "$repo/Program.csproj" -c Release -nologo -v q >&2
cp "$repo/bin/Release/net48/Program.exe" "$repo/stubs/Program.exe.config" "$run/"
mcs -nologo -target:library -out:"$run/Microsoft.Web.WebView2.Core.dll" "$repo/stubs/WebView2.Core.cs"
mcs -nologo -target:library -r:System.Windows.Forms -r:"$run/Microsoft.Web.WebView2.Core.dll" \
	-out:"$run/Microsoft.Web.WebView2.WinForms.dll" "$repo/stubs/WebView2.WinForms.cs"
mcs -nologo -r:System.Web.Extensions -out:"$run/SteamStandIn.exe" "$repo/stubs/SteamStandIn.cs"
gcc -shared -fPIC -o "$run/libkernel32.so" "$repo/stubs/kernel32.c"
steam=http://127.0.0.1:${STEAM_PORT:-8771}
mono "$run/SteamStandIn.exe" "${STEAM_PORT:-8771}" "${STEAM_DATA:-$repo/stubs/steam-players.json}" &
trap 'kill $!' EXIT
STEAM_API_BASE=$steam STEAM_COMMUNITY_BASE=$steam xvfb-run -a mono "$run/Program.exe"
