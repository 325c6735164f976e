#!/usr/bin/env bash
# Builds Talviren Amt, Setup, the website stand-in and the tests, then runs the tests in a virtual X display.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=()
command -v mono > /dev/null || missing+=(mono-complete)
command -v xvfb-run > /dev/null || missing+=(xvfb xauth)
ldconfig -p | grep -q libgdiplus || missing+=(libgdiplus)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
dotnet build tests/Talviren.Tests/Talviren.Tests.csproj
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
log=$(mktemp)
code=0
xvfb-run -a -s "-screen 0 1400x900x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/Talviren.Tests/bin/Debug/net48/Talviren.Tests.dll | tee "$log" || code=$?
read -r total errors failed < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/\1 \2 \3/p' "$log")
echo "$((total - errors - failed)) passed, $((errors + failed)) failed"
exit $code
