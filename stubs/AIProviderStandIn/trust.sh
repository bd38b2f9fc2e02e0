#!/bin/sh
# Writes a CA bundle of this machine's trusted certificates plus the stand-in's localhost certificate,
# and prints its path, for SSL_CERT_FILE:  export SSL_CERT_FILE="$(sh stubs/AIProviderStandIn/trust.sh)"
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="${TMPDIR:-/tmp}/ixvivex-standin/ca-bundle.pem"
mkdir -p "$(dirname "$out")"
system=""
for file in "$SSL_CERT_FILE" /etc/ssl/certs/ca-certificates.crt /etc/pki/tls/certs/ca-bundle.crt /etc/ssl/cert.pem; do
  if [ -n "$file" ] && [ -f "$file" ] && [ "$file" != "$out" ]; then system="$file"; break; fi
done
{ [ -n "$system" ] && cat "$system"; echo; cat "$here/localhost.pem"; } > "$out"
echo "$out"
