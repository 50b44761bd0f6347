#!/usr/bin/env bash
# ./run.sh test     installs what is missing, builds, starts Azurite and the App Service stand-in,
#                   runs the tests, stops both.
# ./run.sh example  the same, but runs the host example: a backup of a sample site, then a restore.
set -euo pipefail
cd "$(dirname "$0")"
mode="${1:-test}"

if ! command -v mono >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null
fi
npm ci --no-audit --no-fund --loglevel=error
dotnet build stubs/AppService -v q -nologo
dotnet build example -v q -nologo

export MONO_IOMAP=all
export APPSERVICE_ROOT="$(mktemp -d)"
port="${APPSERVICE_PORT:-7071}"
export AZURE_ENDPOINT_URL="http://127.0.0.1:$port"
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence \
    --disableTelemetry --skipApiVersionCheck >/dev/null &
azurite=$!
# A backup there takes 3 s, longer than the two waits of a job polling each second, as the tests do.
mono stubs/AppService/bin/Debug/net48/AppService.exe "$APPSERVICE_ROOT" "$port" 3 &
appservice=$!
trap 'kill $azurite $appservice 2>/dev/null; rm -rf "$APPSERVICE_ROOT"' EXIT
for p in 10000 "$port"; do
    for i in $(seq 50); do (echo >"/dev/tcp/127.0.0.1/$p") 2>/dev/null && break; sleep 0.2; done
done

if [ "$mode" = example ]; then
    export AZURE_CLIENT_ID=example-client AZURE_CLIENT_SECRET=example-secret AZURE_TENANT_ID=example-tenant \
        AZURE_SUBSCRIPTION_ID=example-subscription AZURE_RESOURCE_GROUP=example-group \
        AZURE_STORAGE_CONNECTION_STRING=UseDevelopmentStorage=true
    mkdir -p "$APPSERVICE_ROOT/sample/css" && folder="$(mktemp -d)"
    echo '<h1>Sample site</h1>' >"$APPSERVICE_ROOT/sample/index.html"
    echo 'h1 { color: navy; }' >"$APPSERVICE_ROOT/sample/css/site.css"
    mono example/bin/Debug/net48/Example.exe backup sample "$folder"
    ls "$folder"
    echo 'changed' >"$APPSERVICE_ROOT/sample/index.html"
    mono example/bin/Debug/net48/Example.exe restore sample "$folder"
    cat "$APPSERVICE_ROOT/sample/index.html"
    rm -rf "$folder"
else
    dotnet test tests -nologo
fi
