#!/usr/bin/env bash
# Builds every part and the stand-ins; `bash build.sh test` then runs all tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/win32/build.sh
dotnet build altatec.slnx -nologo -v:q -m:1
bash stubs/altatec/build.sh
bash stubs/streamdeck/build.sh
if [ "${1:-}" = test ]; then
  export MONO_IOMAP=all
  # -noreset: Xvfb stays up when its last client closes, so a program that starts just then still finds it.
  xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe out/tests/Altatec.Tests.dll -noshadow -parallel none
fi
