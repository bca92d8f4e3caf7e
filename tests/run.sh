#!/usr/bin/env bash
# Installs what is missing, builds the library, the example and the tests, and runs the tests.
set -e
cd "$(dirname "$0")/.."
bash stubs/setup.sh
dotnet build example
LD_PRELOAD=$PWD/stubs/ptyshim.so dotnet test tests
