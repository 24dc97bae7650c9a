#!/usr/bin/env bash
# Starts the launcher's window under Xvfb; type a page's calls, one JSON array a line.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/Launcher.csproj -nologo -v q >/dev/null
cd src/bin/Debug/net48
MONO_IOMAP=all exec xvfb-run -a mono Launcher.exe
