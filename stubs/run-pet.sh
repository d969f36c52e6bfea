#!/bin/bash
# Starts the stand-in server and the pet pointed at it (under xvfb-run when there is no display).
# The server prints each email code it makes here. Usage: bash stubs/run-pet.sh
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/Server/StubServer.csproj -nologo -v q
dotnet build JalriNiaSetup/JalriNiaSetup.csproj -nologo -v q
dotnet build JalriNia/JalriNia.csproj -nologo -v q
port=${STUB_PORT:-5080}
game=JalriNia/bin/Debug/net48/JalriNia.exe
dotnet stubs/Server/bin/Debug/net10.0/StubServer.dll --urls http://127.0.0.1:$port \
  --game $game --setup JalriNiaSetup/bin/Debug/net48/JalriNiaSetup.exe &
trap "kill $! 2>/dev/null" EXIT
sleep 2
export MONO_IOMAP=all JALRINIA_SERVICE_URL=http://127.0.0.1:$port/ JALRINIA_UPDATES_URL=http://127.0.0.1:$port/jalrinia/windows/
if [ -n "${DISPLAY:-}" ]; then mono $game; else xvfb-run -a mono $game; fi
