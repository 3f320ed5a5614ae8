#!/usr/bin/env bash
# Starts the host stand-in: it loads GaltaLio.Rhino7.rhp and LorneVia.gha, then runs each line of standard input as a command macro.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
exec mono bin/RhinoHost.exe "$@"
