#!/bin/sh
# Starts the program as a user would here: builds it if needed, then runs nwbc.exe under Mono with the
# stand-ins: stubs/win32 for the Windows DLLs, stubs/NwbcCore for the core, and a copy of
# stubs/registry as the registry (Mono writes into its store as it runs).
set -e
cd "$(dirname "$0")"
for project in stubs/NwbcCore src; do
    out=$(dotnet build -v q --nologo "$project" 2>&1) || { echo "$out"; exit 1; }
done
registry=$(mktemp -d)
cp -r stubs/registry/. "$registry"
status=0
MONO_REGISTRY_PATH="$registry" mono bin/nwbc.exe "$@" || status=$?
rm -rf "$registry"
exit $status
