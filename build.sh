#!/usr/bin/env bash
# Builds every part and the native stand-ins into bin/, then runs the tests under mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
for c in stubs/native/*.c; do
  gcc -shared -fPIC -O2 -o "bin/lib$(basename "$c" .c).so" "$c" -lcrypto -lm
done
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
cp "$packages"/xunit.runner.console/2.9.3/tools/net48/* bin/
MONO_IOMAP=all mono bin/xunit.console.exe bin/Tests.dll -noshadow -noappdomain "$@"
