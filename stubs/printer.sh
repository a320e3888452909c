#!/usr/bin/env bash
# Stand-in for the Windows printer "Microsoft Print to PDF": a CUPS queue of that exact name
# using cups-pdf, which writes each job as a PDF into the printing user's ~/PDF (root: /root/PDF).
# lpadmin refuses spaces in a name, so the queue is made as a temporary one and its
# printers.conf block and ppd are renamed while cupsd is stopped. Under Mono a print to file is
# handed to CUPS too; one it cannot read (PostScript in a .pdf name) is dropped (abort-job), not retried.
set -e
NAME="Microsoft Print to PDF"
cups_running() { lpstat -r 2>/dev/null | grep -q "is running"; }
start_cupsd() { cups_running || { cupsd; for i in $(seq 50); do cups_running && break; sleep 0.2; done; }; }
start_cupsd
if lpstat -p "$NAME" >/dev/null 2>&1; then exit 0; fi
lpadmin -p BrineNorPdf -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -o printer-error-policy=abort-job -E
pkill -x cupsd || true
for i in $(seq 50); do pgrep -x cupsd >/dev/null || break; sleep 0.2; done
sed -i "s/^<Printer BrineNorPdf>/<Printer $NAME>/" /etc/cups/printers.conf
mv /etc/cups/ppd/BrineNorPdf.ppd "/etc/cups/ppd/$NAME.ppd"
start_cupsd
cupsenable "$NAME" 2>/dev/null || true
cupsaccept "$NAME" 2>/dev/null || true
lpstat -p "$NAME"
