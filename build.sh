#!/usr/bin/env bash
# Builds everything (native library, stand-ins, Callavo, GaltaLio, LorneVia, tests) and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
cmake -S 002_Callavo/native -B build/native -DCMAKE_BUILD_TYPE=Release >/dev/null
cmake --build build/native -j "$(nproc)"
dotnet build GaltaLio.slnx -nologo -v q -clp:ErrorsOnly
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
set +e
mono "$runner" bin/Tests.dll -noshadow -parallel none "$@" | tee build/tests.log
code=${PIPESTATUS[0]}
set -e
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' build/tests.log | tail -1 |
  awk '{ printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4 }'
exit $code
