#!/bin/bash
# Builds the program and runs the tests under Mono and Xvfb (installs and starts what they need first).
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
export MONO_IOMAP=all
xvfb-run -a dotnet test tests/Printer.Tests "$@"
