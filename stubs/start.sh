#!/usr/bin/env bash
# Stands in for the product's installer and the Windows service manager: builds, writes the stand-in plug-in's
# folder to PEPWSPluginPath in a scratch Mono registry, starts the stand-in PEP server on localhost in the
# background and runs the service in the foreground under mono-service. Ctrl-C stops both.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-/tmp/pep-registry}
export PEP_URL=${PEP_URL:-http://localhost:8080/}
dotnet build tests -v q -nologo
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Sage\\PEP\", \"PEPWSPluginPath\", \"$PWD/stubs/SamplePEPPlugin/bin/Debug/net48\");"
mono stubs/PEPServer/bin/Debug/net48/PEPServer.exe "$PEP_URL" &
server=$!
trap 'kill $server' EXIT
mono-service --no-daemon -l:/tmp/pep-service.lock src/bin/Debug/net48/PEPWindowsService.exe
