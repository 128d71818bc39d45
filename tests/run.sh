#!/usr/bin/env bash
# The test command: builds the launcher and its tests, lays the stand-ins into the test root (the tests' output
# folder, which holds QuataVel.exe) and runs the tests one at a time under Xvfb with stubs/bin first on PATH.
# pip runs with no index and no config files, as when PyPI can't be reached; the tests install wheels they make.
set -e
repo="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$repo/tests/QuataVel.Tests/QuataVel.Tests.csproj" -nologo -v quiet
root="$repo/tests/QuataVel.Tests/bin/Debug/net48"
bash "$repo/stubs/lay.sh" "$root"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export PATH="$repo/stubs/bin:$PATH" ProgramFiles="$root/Program Files" HOME="$root/home" PIP_CONFIG_FILE=/dev/null PIP_NO_INDEX=1
unset PIP_FIND_LINKS
xvfb-run -a -s "-screen 0 1400x900x24" mono "$runner" "$root/QuataVel.Tests.dll" -noshadow -parallel none "$@"
