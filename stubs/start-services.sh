#!/usr/bin/env bash
# Starts (or with "stop", stops) the local stand-ins for the WebJob's outside services:
# Azure Storage (azurite.js, ports 10000-10002), Voci / CloudAgent REST / Text Analytics
# (services.js, port 8090) and, when cosmosdb.js is present, Cosmos DB (port 8081).
# Logs go to stubs/.data/<name>.log, process ids to stubs/.pids.
set -u
cd "$(dirname "$0")" || exit 1

stop() {
    [ -f .pids ] || return 0
    while read -r pid script; do
        # Only kill a pid that still runs the script it was recorded for.
        if [ -n "$pid" ] && tr '\0' ' ' 2>/dev/null < "/proc/$pid/cmdline" | grep -q "$script"; then
            kill "$pid"
            for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
            echo "stopped $script (pid $pid)"
        fi
    done < .pids
    rm -f .pids
}

port_open() {
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

# start SCRIPT PORT... : run node SCRIPT in the background and wait until every PORT answers.
start() {
    local script=$1 name=${1%.js} pid port
    shift
    for port in "$@"; do
        if port_open "$port"; then
            echo "$script: port $port is already in use by a process this script did not start" >&2
            return 1
        fi
    done
    setsid nohup node "$script" > ".data/$name.log" 2>&1 < /dev/null &
    pid=$!
    echo "$pid $script" >> .pids
    for port in "$@"; do
        for _ in $(seq 120); do
            port_open "$port" && break
            if ! kill -0 "$pid" 2>/dev/null; then
                echo "$script exited; see stubs/.data/$name.log:" >&2
                tail -n 20 ".data/$name.log" >&2
                return 1
            fi
            sleep 0.5
        done
        if ! port_open "$port"; then
            echo "$script: port $port did not open within 60 s; see stubs/.data/$name.log" >&2
            return 1
        fi
    done
    echo "started $script (pid $pid) on port(s) $*"
}

if [ "${1:-}" = "stop" ]; then
    stop
    exit 0
fi

stop
if [ ! -d node_modules ]; then
    npm ci --no-audit --no-fund || exit 1
fi
mkdir -p .data

# On a failure everything started so far is stopped again.
start azurite.js 10000 10001 10002 || { stop; exit 1; }
start services.js "${SERVICES_PORT:-8090}" || { stop; exit 1; }
# Cosmos DB stand-in (written separately): started only when its script exists.
if [ -f cosmosdb.js ]; then
    start cosmosdb.js 8081 || { stop; exit 1; }
fi
