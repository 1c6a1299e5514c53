#!/usr/bin/env bash
# Builds and starts Bulby here (Mono) beside the stand-in AI service, with Claude Code and OpenCode
# pointed at it. Its settings and protocol stay in $BULBY_HOME (default ~/.bulby-stand-in).
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
export BULBY_HOME="${BULBY_HOME:-$HOME/.bulby-stand-in}"
dotnet build "$root/src" -v q -nologo > /dev/null
exec bash "$root/stubs/with-ai.sh" mono "$root/src/bin/Debug/net48/Bulby.exe"
