#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono (needs DISPLAY, e.g. Xvfb,
# and MONO_IOMAP=all). Extra arguments go to the xunit console runner.
set -e
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build tests/LordeNo.Tests.csproj -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Release/net48/LordeNo.Tests.dll -xml tests/bin/TestResults.xml "$@"
