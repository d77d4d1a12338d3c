#!/usr/bin/env bash
# Starts the member service stand-in on a free loopback port, points the plug-in at it, then starts
# the host with the plug-in and a document (stubs/RhinoHost/sample.json unless one is named).
# Typed command lines come on standard input; the document is printed when input ends.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
document=$(readlink -f "${1:-$here/stubs/RhinoHost/sample.json}")
dotnet build "$here/PathSection.slnx" -v q -nologo -clp:"ErrorsOnly;NoSummary" >&2
address=$(mktemp)
mono "$here/stubs/MemberService/bin/Debug/net48/MemberService.exe" > "$address" &
service=$!
trap 'kill $service 2>/dev/null; rm -f "$address"' EXIT
until [ -s "$address" ]; do sleep 0.1; done
export PATHSECTION_MEMBER_ENDPOINT=$(head -n 1 "$address")
host=(mono "$here/stubs/RhinoHost/bin/Debug/net48/RhinoHost.exe" "$here/PathSection/bin/Debug/net48/PathSection.dll" "$document")
if [ -n "${DISPLAY:-}" ]; then "${host[@]}"; else xvfb-run -a "${host[@]}"; fi
