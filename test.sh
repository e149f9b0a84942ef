#!/usr/bin/env bash
# Builds the library and its tests and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet test tests/VALLABEX.Framework.Data.Tests.csproj
