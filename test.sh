#!/usr/bin/env bash
# Builds the stand-in dBase ODBC driver and registers it for this run, then builds the library and
# its tests and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/dbase-odbc/build.sh
export ODBCSYSINI="$PWD/stubs/dbase-odbc/build"
dotnet test tests/VALLABEX.Framework.Data.Tests.csproj
