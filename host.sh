#!/usr/bin/env bash
# Starts the example host on a script (a file, or standard input when none is given).
# Start the stand-in server first (see README): the host's App.config points at it.
here="$(cd "$(dirname "$0")" && pwd)"
export LANG=pl_PL.ISO-8859-2 LC_ALL=pl_PL.ISO-8859-2 MONO_IOMAP=all
exec mono "$here/example/bin/Debug/net48/BrineNor.Host.exe" "$@"
