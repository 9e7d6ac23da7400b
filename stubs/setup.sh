# Stand-in setup, not part of the product. Source it after the build (". stubs/setup.sh"):
# it seeds this machine's registry from stubs/machine.reg as the installed product would have
# left it, and starts the web stand-in (stubs/web/server.py) unless it runs already.
export MONO_IOMAP=all
IXVEVO_STUBS=$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")" && pwd)
IXVEVO_ROOT=$(dirname "$IXVEVO_STUBS")
IXVEVO_STATE=${IXVEVO_STATE:-/tmp/ixvevo}
IXVEVO_UID=$(id -u)
export IXVEVO_STUBS IXVEVO_ROOT IXVEVO_STATE IXVEVO_UID
mkdir -p "$IXVEVO_STATE"
mono "$IXVEVO_ROOT/bin/RegImport/RegImport.exe" "$IXVEVO_STUBS/machine.reg" || return 1 2>/dev/null || exit 1
if ! (echo > /dev/tcp/127.0.0.1/8080) 2>/dev/null; then
    nohup python3 "$IXVEVO_STUBS/web/server.py" > "$IXVEVO_STATE/web.log" 2>&1 &
    for i in $(seq 50); do
        grep -q ready "$IXVEVO_STATE/web.log" 2>/dev/null && break
        sleep 0.1
    done
fi
