#!/usr/bin/env bash
# The start: the FM service's stand-in on 127.0.0.1:${FM_PORT:-5080}, then the phone through it; the stand-in stops when the phone quits.
set -euo pipefail
cd "$(dirname "$0")/../.."
port="${FM_PORT:-5080}"
dotnet build stubs/FmServer -v quiet -nologo >/dev/null
dotnet build stubs/Phone -v quiet -nologo >/dev/null
dotnet run --no-build --project stubs/FmServer -- --urls "http://127.0.0.1:$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
http_proxy="http://127.0.0.1:$port" dotnet run --no-build --project stubs/Phone
