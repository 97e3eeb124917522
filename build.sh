#!/usr/bin/env bash
# Builds the add-in, its stand-ins and its tests into bin/, then lays bin/ out as the add-in folder
# (design.md): Python/Installation points at Debian's Python 3 and its standard library.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Actu.Tests/Actu.Tests.csproj -nologo -v q
lib=$(ls /usr/lib/x86_64-linux-gnu/libpython3.*.so.1.0 /usr/lib/*/libpython3.*.so.1.0 2>/dev/null | head -1)
mkdir -p bin/Python/Installation
ln -sfn "$lib" bin/Python/Installation/python38.dll
ln -sfn /usr/lib bin/Python/Installation/lib
