#!/usr/bin/env bash
# Installs what the stand-ins need when it is missing (socat, gcc; as root) and builds stubs/ptyshim.so.
cd "$(dirname "$0")"
command -v socat >/dev/null && command -v gcc >/dev/null || { apt-get update && apt-get install -y socat gcc; } || exit 1
gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
