#!/usr/bin/env bash
# Builds every project and runs the tests with the modem-line stand-in preloaded, so that the
# serial tests can open ptys made by socat.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/modemlines/bin
cc -shared -fPIC -O2 -o stubs/modemlines/bin/libmodemlines.so stubs/modemlines/modemlines.c -ldl
dotnet build CommunicationClassLibrary.slnx
LD_PRELOAD="$PWD/stubs/modemlines/bin/libmodemlines.so" dotnet test CommunicationClassLibrary.slnx --no-build
