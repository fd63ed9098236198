#!/usr/bin/env bash
# Makes the mail stand-in's certificate (for 127.0.0.1) if it is missing, and makes it trusted on
# this machine, so that the program's SmtpClient accepts STARTTLS. Run by the start script and CI.
set -euo pipefail
dir=${1:-data/cert}
mkdir -p "$dir"
if [ ! -f "$dir/smtp-standin.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
    -keyout "$dir/smtp-standin.key" -out "$dir/smtp-standin.crt" 2>/dev/null
fi
if ! cmp -s "$dir/smtp-standin.crt" /usr/local/share/ca-certificates/talrivan-smtp-standin.crt; then
  cp "$dir/smtp-standin.crt" /usr/local/share/ca-certificates/talrivan-smtp-standin.crt
  update-ca-certificates >/dev/null
fi
