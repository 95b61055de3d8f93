#!/usr/bin/env bash
# Starts the agent against the two stand-ins: the Deskora server (stubs/server) and QuickBooks
# (stubs/QuickBooks, with its sample company), on scratch settings. The server stops with the agent.
set -eu
cd "$(dirname "$0")/.."
for p in src/deskora-agent stubs/server stubs/QuickBooks; do dotnet build -nologo -v q "$p" >/dev/null; done
work=$(mktemp -d)
mkdir -p "$work/config/Deskora"
cat > "$work/config/Deskora/settings.json" <<JSON
{ "RequestProcessor": "QuickBooks.RequestProcessor, QuickBooks", "CompanyFile": "$PWD/stubs/QuickBooks/company.xml" }
JSON
mono stubs/server/bin/Debug/net48/server.exe --queue "$work/queue" "$@" & server=$!
trap 'kill $server' EXIT
echo "Settings and log: $work/config/Deskora"
XDG_CONFIG_HOME="$work/config" MONO_PATH="$PWD/stubs/QuickBooks/bin/Debug/net48" mono src/deskora-agent/bin/Debug/net48/deskora-agent.exe
