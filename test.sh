#!/usr/bin/env bash
# Builds everything and runs all tests (xunit under Mono).
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
MONO_IOMAP=all mono "$runner" bin/Actu.Tests.dll -parallel none -noshadow "$@"
