#!/bin/bash
# Builds both programs, the stand-ins and the tests, then runs every test and both self-checks.
# Usage: bash test.sh
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build stubs/Server/StubServer.csproj -nologo -v q
dotnet build tests/JalriNia.Tests.csproj -nologo -v q
game=JalriNia/bin/Debug/net48
port=${STUB_PORT:-5080}
export JALRINIA_SERVICE_URL=http://127.0.0.1:$port/
export JALRINIA_UPDATES_URL=http://127.0.0.1:$port/jalrinia/windows/
dotnet stubs/Server/bin/Debug/net10.0/StubServer.dll --urls http://127.0.0.1:$port \
  --game $game/JalriNia.exe --setup JalriNiaSetup/bin/Debug/net48/JalriNiaSetup.exe > stub-server.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 50); do curl -sf http://127.0.0.1:$port/ >/dev/null && break; sleep 0.2; done
# One test at a time: libgdiplus under Mono crashed in fontconfig when two tests drew text at once.
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
  tests/bin/Debug/net48/JalriNia.Tests.dll -noappdomain -parallel none
xvfb-run -a mono $game/JalriNia.exe --verify preview.png
xvfb-run -a mono $game/JalriNia.exe --editor --verify editor-preview.png
echo "All tests and self-checks passed."
