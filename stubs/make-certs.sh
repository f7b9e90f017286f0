#!/usr/bin/env bash
# Stand-in for the servers' real certificates: makes a local CA and one server certificate
# (localhost, api.remote-service.example, 127.0.0.1) and installs the CA into the system trust
# store, so HttpClient and SslStream check the backend's certificate as they would the real one.
# The files go to $MYDESK_CERT_DIR (default ~/.mydeskviewer-certs); run as root.
set -euo pipefail
dir="${MYDESK_CERT_DIR:-$HOME/.mydeskviewer-certs}"
mkdir -p "$dir"
cd "$dir"
if [ ! -f server.pfx ] || ! openssl x509 -checkend 86400 -noout -in server.crt >/dev/null 2>&1; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=MyDeskViewer local CA" \
    -keyout ca.key -out ca.crt -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:localhost,DNS:api.remote-service.example,IP:127.0.0.1\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 800 -extfile server.ext -out server.crt 2>/dev/null
  openssl pkcs12 -export -out server.pfx -inkey server.key -in server.crt -passout pass: 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/mydeskviewer-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/mydeskviewer-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
echo "$dir/server.pfx"
