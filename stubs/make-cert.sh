#!/usr/bin/env bash
# Stand-in TLS material: makes a throwaway CA and a localhost certificate signed by it, for the
# Google SMTP stand-in. Nothing here is secret or committed. Usage: make-cert.sh DIR
# Gives DIR/ca.crt (to trust) and DIR/localhost.pfx (password "standin", in the PKCS#12 form Mono reads).
set -euo pipefail
dir=${1:?usage: make-cert.sh DIR}
mkdir -p "$dir"; cd "$dir"
[ -f localhost.pfx ] && [ -f ca.crt ] && exit 0
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=JalneRio Stand-in CA $(date +%s%N)" \
  -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > ext.cnf
openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
  -extfile ext.cnf -out localhost.crt 2>/dev/null
openssl pkcs12 -export -inkey localhost.key -in localhost.crt -out localhost.pfx -passout pass:standin \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
