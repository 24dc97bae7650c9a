#!/usr/bin/env bash
# Starts the server stand-in on a data folder (default: server-data) and the launcher's window under
# Xvfb; type a page's calls, one JSON array a line. The stand-in listens on port 80 (run as root).
set -euo pipefail
cd "$(dirname "$0")"
data=$(realpath "${1:-server-data}")
dotnet build src/Launcher.csproj -nologo -v q >/dev/null
dotnet build stubs/LauncherServer -nologo -v q >/dev/null
mono stubs/LauncherServer/bin/Debug/net48/LauncherServer.exe "$data" >server.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null && break; sleep 0.2; done
cd src/bin/Debug/net48
MONO_IOMAP=all xvfb-run -a mono Launcher.exe
