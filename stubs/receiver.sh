#!/usr/bin/env bash
# Stand-in for a GPS receiver (a device): sends NMEA file $1 once a second down a socat
# virtual serial line whose port end is linked at $2, until stopped.
file=${1:-$(dirname "$0")/sample.nmea}
while cat "$file"; do sleep 1; done | socat -u STDIN PTY,rawer,link="${2:-/tmp/gps0}"
