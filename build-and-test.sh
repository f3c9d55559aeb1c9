#!/bin/bash
# Builds the library, its stand-ins, its tests and the example, then runs every test under Mono.
# Prints "N passed, N failed" as its last line and exits non-zero on any failure.
set -e
cd "$(dirname "$0")"

dotnet build tests/GarmeTor.Tests/GarmeTor.Tests.csproj -c Release -nologo -v q
dotnet build example/Example.csproj -c Release -nologo -v q

# The runs' environment: backslash paths, a copy of the settings as Mono's registry, a local event log.
export MONO_IOMAP=all
work=$(mktemp -d)
cp -r settings "$work/registry"
export MONO_REGISTRY_PATH="$work/registry"
export MONO_EVENTLOG_TYPE="local:$work/eventlog"
# The error-report address is reached through the error-site stand-in, which the tests start on 18080.
export http_proxy=http://127.0.0.1:18080 no_proxy=127.0.0.1,localhost

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
# No application domain of the runner's own: making one has Mono check the runner's Authenticode
# signature, which creates its certificate and key-pair store folders outside the temporary one.
mono "$runner" tests/GarmeTor.Tests/bin/Release/net48/GarmeTor.Tests.dll -noshadow -parallel none -appdomains denied | tee "$work/tests.log"
status=${PIPESTATUS[0]}
set -e

summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$work/tests.log" | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
if [ -z "$summary" ]; then total=0; errors=1; failed=0; skipped=0; fi
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
if [ "$status" -ne 0 ] || [ "$((failed + errors))" -ne 0 ]; then exit 1; fi
