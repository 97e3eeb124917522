#!/usr/bin/env bash
# Starts the add-in in the Excel host stand-in and evaluates each formula given, e.g.
#   ./start.sh 'qx("TH0002DC", 60)' 'ax("TG05H", 65, 0.01, 1960)'
set -euo pipefail
cd "$(dirname "$0")"
./build.sh >&2
MONO_IOMAP=all mono bin/ExcelHost.exe "$@"
