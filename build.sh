#!/bin/sh
# Installs what the build needs, builds, and runs the tests (not with --no-test).
set -e
cd "$(dirname "$0")"
packages="mono-complete libgdcm-cil sqlite3 $EXTRA_PACKAGES"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update && apt-get install -y $packages
fi
dotnet build tests/FastPACSAdmin.Tests.csproj
if [ "$1" != --no-test ]; then
    dotnet test tests/FastPACSAdmin.Tests.csproj --no-build
fi
