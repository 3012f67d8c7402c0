#!/usr/bin/env bash
# Builds everything and runs all tests under Mono, inside a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q -nologo
gcc -shared -fPIC -Wall -o stubs/modemlines.so stubs/modemlines.c -ldl
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)
log=$(mktemp)
status=0
LD_PRELOAD="$PWD/stubs/modemlines.so" MONO_IOMAP=all xvfb-run -a \
    mono "$runner/xunit.console.exe" tests/bin/Debug/net48/JalviRio.ZalveRex.Tests.dll -noshadow "$@" 2>&1 | tee "$log" || status=$?
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$log" | tail -n 1 || true)
rm -f "$log"
if [ -z "$summary" ]; then
    echo "0 passed, 1 failed"
    exit 1
fi
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
