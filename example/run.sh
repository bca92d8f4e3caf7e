#!/usr/bin/env bash
# Starts the example on the stand-in receiver (stubs/receiver.sh), fed with stubs/sample.nmea or the file given.
cd "$(dirname "$0")/.."
bash stubs/setup.sh || exit 1
dotnet build -v q example >/dev/null || exit 1
port=/tmp/gps$$
bash stubs/receiver.sh "${1:-stubs/sample.nmea}" $port & receiver=$!
while [ ! -e $port ]; do sleep 0.1; done
LD_PRELOAD=$PWD/stubs/ptyshim.so dotnet example/bin/Debug/net10.0/Example.dll $port
status=$?
pkill -P $receiver; wait
exit $status
