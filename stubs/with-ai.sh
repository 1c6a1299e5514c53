#!/usr/bin/env bash
# Runs a command beside the stand-in AI service (stubs/ai_service.py, loopback only), with Claude
# Code and OpenCode from node_modules on PATH and pointed at it, in a throwaway home.
# Usage: bash stubs/with-ai.sh COMMAND [ARGS...]
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$root/stubs/ai_service.py" "$port" 2>>"${BULBY_AI_LOG:-/dev/null}" >/dev/null &
service=$!
trap 'kill $service 2>/dev/null' EXIT
export HOME="${BULBY_HOME:-$(mktemp -d)}"
mkdir -p "$HOME/.claude"
cp "$root/stubs/claude-settings.json" "$HOME/.claude/settings.json"
export BULBY_AI_URL="http://127.0.0.1:$port"
export ANTHROPIC_BASE_URL="$BULBY_AI_URL" ANTHROPIC_API_KEY=stand-in
export CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC=1 DISABLE_AUTOUPDATER=1
export OPENCODE_CONFIG="$root/stubs/opencode.json" OPENCODE_DISABLE_AUTOUPDATE=1 OPENCODE_DISABLE_MODELS_FETCH=1
export PATH="$root/node_modules/@anthropic-ai/claude-code/bin:$root/node_modules/opencode-ai/bin:$PATH"
for _ in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
"$@" < /dev/null
