#!/usr/bin/env bash
# One command: installs what is missing, builds, and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
bash setup.sh
# The xunit console runner, from NuGet's global packages folder (asked before HOME changes).
PACKAGES=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export LANG=pl_PL.ISO-8859-2 LC_ALL=pl_PL.ISO-8859-2 MONO_IOMAP=all
# A throwaway HOME, so that Mono's certificate store of the run is its own.
export HOME=$(mktemp -d)
# The eDek test certificates (tests/data) in that store: Jan Testowy with its key (PFX password brinenor),
# two without keys for the certificate choice (no non-repudiation; expired).
certmgr -add -c -p brinenor My tests/data/edek-test.pfx >/dev/null && certmgr -importKey -c -p brinenor My tests/data/edek-test.pfx >/dev/null
for f in tests/data/edek-*.cer; do certmgr -add -c My "$f" >/dev/null; done
# Jan Testowy and the expired one are self-signed: trusted as roots, so their chains verify; Anna Zwykla's is not.
certmgr -add -c -p brinenor Trust tests/data/edek-test.pfx >/dev/null && certmgr -add -c Trust tests/data/edek-expired.cer >/dev/null
XUNIT="${PACKAGES%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$XUNIT" tests/BrineNor.Tests/bin/Debug/net48/BrineNor.Tests.dll -parallel none "$@"
