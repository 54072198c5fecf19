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
  # Mono's X input method races the kiosk's second GUI thread (the reader SDK's) in libX11.
  export MONO_WINFORMS_XIM_STYLE=disabled
  log=$(mktemp)
  status=0
  xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test Enterprise.sln --no-build 2>&1 | tee "$log" || status=$?
  passed=$(grep -oE 'Passed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
  failed=$(grep -oE 'Failed: +[0-9]+' "$log" | awk '{s+=$2} END {print s+0}')
  rm -f "$log"
  echo "$passed passed, $failed failed"
  exit $status
fi
