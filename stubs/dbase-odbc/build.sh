#!/usr/bin/env bash
# Builds the stand-in dBase ODBC driver (dbase_odbc.c) into build/ beside this script and writes
# build/odbcinst.ini, which registers it under the name "Microsoft dBase Driver (*.dbf)".
# Point unixODBC at it with: export ODBCSYSINI=<this folder>/build
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$here/build"
gcc -shared -fPIC -O2 -Wall -o "$here/build/libdbaseodbc.so" "$here/dbase_odbc.c"
printf '[Microsoft dBase Driver (*.dbf)]\nDriver=%s\n' "$here/build/libdbaseodbc.so" > "$here/build/odbcinst.ini"
