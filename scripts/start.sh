#!/bin/bash
# Builds and starts the program under Mono (under xvfb-run when there is no DISPLAY), with the account stand-in.
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
export MONO_IOMAP=all
dotnet build src/Printer.csproj -v q -nologo
dotnet build stubs/AccountServer -v q -nologo
mono stubs/AccountServer/bin/Debug/net48/AccountServer.exe "$@" &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
  xvfb-run -a mono src/bin/Debug/net48/Printer.exe
else
  mono src/bin/Debug/net48/Printer.exe
fi
