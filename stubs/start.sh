#!/bin/sh
# The start: does what Word and its environment do before the add-in runs. Starts the web-services stand-in,
# points the add-in's service settings at it and MathType's registry key at the MT6.dll stand-in, then opens
# the .docx given (or a new document) in the Word host with the add-in loaded. Build first (see README).
root=$(cd "$(dirname "$0")/.." && pwd)
port=${SERVICES_PORT:-8765}
python3 "$root/stubs/services/services.py" "$port" &
services=$!
trap 'kill $services' EXIT
export WORDADDIN2_LICENSE_URL="http://127.0.0.1:$port/license"
export WORDADDIN2_GEMINI_URL="http://127.0.0.1:$port"
export WORDADDIN2_KEYPOOL_URL="http://127.0.0.1:$port/keypool"
export WORDADDIN2_UPDATE_URL="http://127.0.0.1:$port/update"
export PATH="$root/stubs/explorer:$PATH"
sh "$root/stubs/native/register-mt6.sh" >/dev/null
host="$root/stubs/WordHost/bin/Debug/net48/WordHost.exe"
if [ -n "$DISPLAY" ]; then mono "$host" "$@"; else xvfb-run -a -s "-screen 0 1500x900x24" mono "$host" "$@"; fi
