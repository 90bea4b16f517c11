#!/usr/bin/env bash
# Builds everything, installing what is missing, and runs the tests under Mono with xunit's console
# runner. The plug-in's locale file and log go to a fresh folder, not to the user's own.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
export XDG_DATA_HOME="$(mktemp -d)"
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/CYVERIA.Tests/bin/Release/net48/CYVERIA.Tests.dll
