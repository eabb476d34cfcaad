#!/usr/bin/env bash
# Setup for the stand-in server (stubs/server): makes its HTTPS certificate with openssl, a tiny CA
# and a server certificate for 127.0.0.1/localhost/power.example signed by it, in stubs/server/.cert/ (git-ignored),
# and makes Mono trust the CA. Kept and reused while the server certificate is valid for another day.
#
# Mono's trust store is filled by cert-sync from a whole bundle, and cert-sync drops every
# certificate that is not in the bundle it is given. So, as Debian's own hook does
# (/etc/ca-certificates/update.d/mono-keystore), the CA joins the system bundle and cert-sync runs
# on all of it. As root: /usr/local/share/ca-certificates + update-ca-certificates (whose hook runs
# cert-sync); otherwise the user's Mono store gets the system bundle plus the CA (cert-sync --user).
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/.cert"
mkdir -p "$dir" && cd "$dir"
if ! [ -s server.pem ] || ! openssl x509 -checkend 86400 -noout -in server.pem >/dev/null 2>&1 || ! openssl x509 -noout -text -in server.pem | grep -q DNS:power.example; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.pem \
    -subj "/CN=PowerDesktop stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr -subj "/CN=127.0.0.1" 2>/dev/null
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost,DNS:power.example" > server.ext
  openssl x509 -req -sha256 -days 825 -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial \
    -extfile server.ext -out server.pem 2>/dev/null
  rm -f server.csr server.ext ca.srl
  echo "made $dir/ca.pem and $dir/server.pem"
fi
bundle=/etc/ssl/certs/ca-certificates.crt
if [ "$(id -u)" = 0 ] && command -v update-ca-certificates >/dev/null; then
  cp ca.pem /usr/local/share/ca-certificates/powerdesktop-standin.crt
  update-ca-certificates >/dev/null 2>&1 || true
  # The hook may be missing (mono installed later), so cert-sync runs once more on the bundle.
  if command -v cert-sync >/dev/null; then cert-sync --quiet "$bundle"; fi
elif command -v cert-sync >/dev/null; then
  { [ -f "$bundle" ] && cat "$bundle"; cat ca.pem; } > bundle.pem
  cert-sync --quiet --user bundle.pem
else
  echo "cert-sync not found: Mono will not trust $dir/ca.pem" >&2
fi
echo "Mono trusts $dir/ca.pem"
# The update server the client pins, https://power.example (port 443), is the stand-in on 127.0.0.1.
if ! grep -qE '^127\.0\.0\.1\s.*\bpower\.example\b' /etc/hosts; then
  if [ -w /etc/hosts ]; then echo "127.0.0.1 power.example" >> /etc/hosts; else echo "add \"127.0.0.1 power.example\" to /etc/hosts for the update stand-in" >&2; fi
fi
