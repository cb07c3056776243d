#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs the tests under Mono and Xvfb.
set -eo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$root/SPCreateDB.sln"
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
out="$(mktemp)"
status=0
MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" \
    "$root/tests/SPCreateDB.Tests/bin/Debug/net48/SPCreateDB.Tests.dll" -parallel none | tee "$out" || status=$?
summary="$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' "$out" | tail -n 1)"
total="$(echo "$summary" | sed 's/Total: \([0-9]*\).*/\1/')"
failed="$(echo "$summary" | sed 's/.*Failed: \([0-9]*\)/\1/')"
echo "$(( ${total:-0} - ${failed:-0} )) passed, ${failed:-0} failed"
if [ "${total:-0}" -eq 0 ]; then
    echo "No test ran."
    exit 1
fi
exit $status
