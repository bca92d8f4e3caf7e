#!/usr/bin/env bash
# Stand-in for a GPS receiver (a device: not rebuilt). Makes a virtual serial line with socat,
# whose port end is linked at $2 (default /tmp/gps0), and sends the NMEA sentences of file $1
# (default stubs/sample.nmea) down it once a second, as a receiver repeats its output, until stopped.
file=${1:-$(dirname "$0")/sample.nmea}
while cat "$file"; do sleep 1; done | socat -u STDIN PTY,rawer,link="${2:-/tmp/gps0}"
