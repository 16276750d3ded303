# Stand-in for the download server: publishes an update into FOLDER, to be served by a plain static server
# (python3 -m http.server --bind 127.0.0.1 --directory FOLDER). Usage: publish.sh FOLDER VERSION [SUBJECT|unsigned]
# FOLDER gets BravoTro.exe of VERSION from the BravoTro stand-in, signed by a new test certificate of SUBJECT
# (default /O=ZalviMex/CN=BravoTro Test) that is added to the trusted certificates in $WINTRUST_CAFILE,
# and version.json with that version and the file's SHA-256.
set -euo pipefail
: "${WINTRUST_CAFILE:?names the PEM file of trusted certificates}"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir -p "$1"
rm -f "$1/BravoTro.exe"
bash "$(dirname "$0")/../bravotro/make.sh" "$2" "$tmp/BravoTro.exe"
subject=${3:-/O=ZalviMex/CN=BravoTro Test}
if [ "$subject" = unsigned ]; then
  cp "$tmp/BravoTro.exe" "$1/BravoTro.exe"
else
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "$subject" -addext extendedKeyUsage=codeSigning \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
  osslsigncode sign -certs "$tmp/cert.pem" -key "$tmp/key.pem" -in "$tmp/BravoTro.exe" -out "$1/BravoTro.exe" >/dev/null
  cat "$tmp/cert.pem" >> "$WINTRUST_CAFILE"
fi
printf '{"version": "%s", "sha256": "%s"}\n' "$2" "$(sha256sum "$1/BravoTro.exe" | cut -d' ' -f1)" > "$1/version.json"
