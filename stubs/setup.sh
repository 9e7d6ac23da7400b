# Stand-in setup, not part of the product. Source it after the build (". stubs/setup.sh").
# It makes the test certificates once (a root this machine then trusts, the vendor's code
# signing certificate, the web stand-in's TLS certificate for localhost), puts the installed
# product's stand-in programs in place, signed, seeds this machine's registry from
# stubs/machine.reg as the installed product would have left it, and (re)starts the web
# stand-in (stubs/web/server.py). What the product installs lives where Mono puts Program Files
# ("" here, so /MellaDor/...) and ProgramData (/usr/share/MellaDor/...).
export MONO_IOMAP=all
IXVEVO_STUBS=$(cd "$(dirname "${BASH_SOURCE[0]:-$0}")" && pwd)
IXVEVO_ROOT=$(dirname "$IXVEVO_STUBS")
IXVEVO_STATE=${IXVEVO_STATE:-/tmp/ixvevo}
IXVEVO_UID=$(id -u)
export IXVEVO_STUBS IXVEVO_ROOT IXVEVO_STATE IXVEVO_UID
# schtasks.exe and net.exe (stubs/SchTasks, stubs/Net), taskkill and shutdown.exe (stubs/WindowsTools)
# stand in for Windows' own
case ":$PATH:" in *":$IXVEVO_ROOT/bin/WindowsTools:"*) ;; *) export PATH="$IXVEVO_ROOT/bin/WindowsTools:$IXVEVO_STUBS/WindowsTools:$PATH" ;; esac
ixvevo_setup() {
    local certs="$IXVEVO_STATE/certs" bin="$IXVEVO_ROOT/bin"
    mkdir -p "$certs"
    if [ ! -f "$certs/web.crt" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$certs/ca.key" -out "$certs/ca.crt" \
            -subj "/O=Vendor Inc/CN=Vendor Test Root" -addext "basicConstraints=critical,CA:TRUE" \
            -addext "keyUsage=critical,keyCertSign,cRLSign" 2> /dev/null || return 1
        for cert in sign web; do
            openssl req -newkey rsa:2048 -nodes -keyout "$certs/$cert.key" -out "$certs/$cert.csr" \
                -subj "/O=Vendor Inc/CN=$([ $cert = web ] && echo localhost || echo Vendor Code Signing)" 2> /dev/null || return 1
        done
        printf 'extendedKeyUsage=codeSigning\nkeyUsage=digitalSignature\n' > "$certs/sign.ext"
        printf 'extendedKeyUsage=serverAuth\nsubjectAltName=DNS:localhost\n' > "$certs/web.ext"
        for cert in sign web; do
            openssl x509 -req -days 3650 -in "$certs/$cert.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" \
                -CAcreateserial -extfile "$certs/$cert.ext" -out "$certs/$cert.crt" 2> /dev/null || return 1
        done
    fi
    # the root is trusted by the system (osslsigncode) and by Mono (TLS)
    if ! cmp -s "$certs/ca.crt" /usr/local/share/ca-certificates/ixvevo-test-root.crt; then
        cp "$certs/ca.crt" /usr/local/share/ca-certificates/ixvevo-test-root.crt
        update-ca-certificates > /dev/null 2>&1
        cert-sync --quiet /etc/ssl/certs/ca-certificates.crt > /dev/null
    fi
    # the installed product's files
    rm -rf /MellaDor /usr/share/MellaDor
    mkdir -p "/MellaDor/HP Support Solutions/Modules" "/MellaDor/HP Support Framework"
    # the programs, signed: the report engine and the updater in the framework's Modules folder, HPSF.exe in the app's
    for program in "HPSFReport/HPSFReport.exe:/MellaDor/HP Support Solutions/Modules" \
        "VelriFen/VelriFen.exe:/MellaDor/HP Support Solutions/Modules" "HPSF/HPSF.exe:/MellaDor/HP Support Framework"; do
        local built=${program%%:*}
        osslsigncode sign -certs "$certs/sign.crt" -key "$certs/sign.key" -in "$bin/$built" \
            -out "${program#*:}/${built#*/}" > /dev/null || return 1
    done
    cp "$bin/HP.SupportAssistant.Engine/HP.SupportAssistant.Engine.dll" "/MellaDor/HP Support Framework/"
    cp "$bin/VelriFen/VelriFen.exe.config" "/MellaDor/HP Support Solutions/Modules/"
    gacutil -i "$bin/HP.SupportFramework.Common/HP.SupportFramework.Common.dll" > /dev/null || return 1
    rm -f "$IXVEVO_STATE/tasks.json" "$IXVEVO_STATE/services.json" "$IXVEVO_STATE/shutdown.txt"
    chmod +x "$bin"/WindowsTools/*.exe "$IXVEVO_STUBS"/WindowsTools/*
    rm -rf "$HOME/.local/share/MellaDor"
    mono "$bin/RegImport/RegImport.exe" "$IXVEVO_STUBS/machine.reg" || return 1
    if [ -f "$IXVEVO_STATE/web.pid" ]; then
        kill "$(cat "$IXVEVO_STATE/web.pid")" 2> /dev/null && sleep 0.3
    fi
    rm -f "$IXVEVO_STATE/web.log"
    nohup python3 "$IXVEVO_STUBS/web/server.py" > "$IXVEVO_STATE/web.log" 2>&1 &
    echo $! > "$IXVEVO_STATE/web.pid"
    for i in $(seq 100); do
        grep -q "web stand-in ready" "$IXVEVO_STATE/web.log" 2> /dev/null && return 0
        sleep 0.1
    done
    cat "$IXVEVO_STATE/web.log"
    return 1
}
ixvevo_setup
