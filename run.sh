#!/usr/bin/env bash
# Starts SPCreateDB under Mono: run.sh JOB [Setting=Value ...]
# Prepares Mono's registry (the program's "Main Path" value -> its Data folder) and, without a display, Xvfb.
set -e
root="$(cd "$(dirname "$0")" && pwd)"
bin="$root/src/bin/Debug/net48"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$root/.registry}"
export SP_SERVICE_ACCOUNTS="${SP_SERVICE_ACCOUNTS:-$root/stubs/services.txt}"
key="$MONO_REGISTRY_PATH/LocalMachine/software/ge lorreria/secure perfect/configuration/paths"
mkdir -p "$key"
printf '<values>\n<value name="Main Path"\ntype="string">%s</value>\n</values>\n' "${SP_MAIN_PATH:-$bin/Data}" > "$key/values.xml"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a mono "$bin/SPCreateDB.exe" "$@"
fi
exec mono "$bin/SPCreateDB.exe" "$@"
