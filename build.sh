#!/usr/bin/env bash
# Builds everything (native stand-ins first, then the solution); "test" also runs all the tests.
set -euo pipefail
cd "$(dirname "$0")"
for mk in stubs/*/Makefile; do
  [ -f "$mk" ] && make -C "$(dirname "$mk")"
done
dotnet build Enterprise.sln
if [ "${1:-}" = test ]; then
  export MONO_IOMAP=all
  xvfb-run -a dotnet test Enterprise.sln --no-build
fi
