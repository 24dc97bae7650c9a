#!/usr/bin/env bash
# Builds the launcher, its stand-ins and its tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Launcher.slnx -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
home=$(mktemp -d) # the tests' own registry and temp files
set +e
HOME=$home TMPDIR=$home MONO_IOMAP=all xvfb-run -a mono "$runner" \
  tests/Launcher.Tests/bin/Debug/net48/Launcher.Tests.dll -parallel none -noshadow "$@" | tee "$home/out.txt"
status=${PIPESTATUS[0]}
# the runner's summary as "N passed, N failed"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$home/out.txt" |
  awk '{print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed, " $4 " skipped"}'
exit "$status"
