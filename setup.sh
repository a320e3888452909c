#!/usr/bin/env bash
# Installs what BrineNor needs on a Debian machine (run as root): Mono, libgdiplus, the Polish
# ANSI locale the host uses (pl_PL.ISO-8859-2), CUPS with the stand-in PDF printer, Xvfb;
# then builds everything with dotnet.
set -e
cd "$(dirname "$0")"
PKGS="mono-complete libgdiplus locales cups printer-driver-cups-pdf xvfb xauth ghostscript poppler-utils"
missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
if ! locale -a 2>/dev/null | grep -qi '^pl_PL\.iso88592$'; then
  grep -q '^pl_PL ISO-8859-2' /etc/locale.gen || echo 'pl_PL ISO-8859-2' >> /etc/locale.gen
  locale-gen
fi
bash stubs/printer.sh
dotnet build BrineNor.slnx -v q -nologo
