#!/usr/bin/env bash
# Starts Alrefen Bridge on this Linux machine with the stand-ins it needs: the stand-in secret store
# (stubs/SecretStoreHook) attached as a .NET startup hook, under Xvfb when there is no display.
# Arguments go to the app. SOFTHSM2_CONF, when exported, reaches the app (stubs/SoftHsmToken prints it).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo stubs/SecretStoreHook/SecretStoreHook.csproj >/dev/null
dotnet build -v q -nologo src/Alrefen.Bridge.App/Alrefen.Bridge.App.csproj >/dev/null
export DOTNET_STARTUP_HOOKS="$PWD/stubs/SecretStoreHook/bin/Debug/net10.0/SecretStoreHook.dll"
app=("$PWD/src/Alrefen.Bridge.App/bin/Debug/net10.0/Alrefen.Bridge.App" "$@")   # the apphost, as an installed copy runs
if [ -n "${DISPLAY:-}" ]; then exec "${app[@]}"; fi
exec xvfb-run -a -s "-screen 0 1280x900x24" "${app[@]}"
