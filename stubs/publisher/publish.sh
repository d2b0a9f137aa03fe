#!/usr/bin/env bash
# Stand-in publisher: makes a release folder for VERSION from this project's own build.
#   publish.sh VERSION [full|host] OUT
# OUT gets RemoteDeskCppSetup.exe (the setup with its payload embedded, Authenticode-signed),
# release.json (the signed release authorization) and notes.txt, the files the stand-in update
# server serves. The release key is release-key.pem beside this script; the code-signing
# certificate, the stand-in CA and the server's TLS certificate are made on first use in
# stubs/out/keys (the CA is added to the user's Mono trust with cert-sync --user at each run), and the WinVerifyTrust
# stand-in is built as stubs/out/lib/libwintrust.so.
set -euo pipefail
version=$1 edition=${2:-full} out=$(realpath -m "$3")
here=$(cd "$(dirname "$0")" && pwd) root=$(cd "$(dirname "$0")/../.." && pwd)
keys=$root/stubs/out/keys
mkdir -p "$keys" "$root/stubs/out/lib" "$out/payload"
gcc -O2 -shared -fPIC -o "$root/stubs/out/lib/libwintrust.so" "$root/stubs/wintrust/wintrust.c"
if [ ! -f "$keys/codesign.pem" ]; then
  openssl req -x509 -newkey rsa:3072 -nodes -days 3650 -subj "/CN=Covalence stand-in publisher" \
    -addext extendedKeyUsage=codeSigning -keyout "$keys/codesign.key" -out "$keys/codesign.pem" 2>/dev/null
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Covalence stand-in CA $(date +%s%N)" \
    -keyout "$keys/ca.key" -out "$keys/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=remotedesk-updates.example" -keyout "$keys/server.key" -out "$keys/server.csr" 2>/dev/null
  openssl x509 -req -in "$keys/server.csr" -CA "$keys/ca.pem" -CAkey "$keys/ca.key" -CAcreateserial -days 3650 \
    -extfile <(printf 'subjectAltName=DNS:remotedesk-updates.example\nextendedKeyUsage=serverAuth') -out "$keys/server.pem" 2>/dev/null
fi
cert-sync --user "$keys/ca.pem" >/dev/null
# SHA-256 of the certificate's public key as X509Certificate2.GetPublicKey gives it (PKCS#1).
publisher=$(openssl x509 -in "$keys/codesign.pem" -pubkey -noout | openssl rsa -pubin -RSAPublicKey_out -outform DER 2>/dev/null | sha256sum | cut -c1-64)
sign() { osslsigncode sign -certs "$keys/codesign.pem" -key "$keys/codesign.key" -in "$1" -out "$1.signed" >/dev/null && mv "$1.signed" "$1"; }
sha() { sha256sum "$1" | cut -c1-64; }
size() { stat -c %s "$1"; }
fields() { # the fields both authorizations share: purpose, file hash and size
  printf '"schema":1,"purpose":"%s","product":"covalence-remote-access","channel":"stable","platform":"windows-x64","version":"%s","sha256":"%s","sizeBytes":%s,"publisherKeySha256":"%s","issuedAt":"%s","expiresAt":"%s"' \
    "$1" "$version" "$(sha "$2")" "$(size "$2")" "$publisher" "$(date -u -d '-1 minute' +%FT%TZ)" "$(date -u -d '+90 days' +%FT%TZ)"
  [ "$edition" = host ] && printf ',"edition":"host"' || true
}
dotnet build "$root/RemoteDeskUpdater/RemoteDeskUpdater.csproj" -nologo -v q -o "$out/build/updater" >/dev/null
cd "$out/payload"
cp "$out/build/updater/RemoteDeskUpdater.exe" . && sign RemoteDeskUpdater.exe
gcc -O2 -o RemoteDeskCpp.exe "$root/stubs/service/RemoteDeskCpp.c" && cp RemoteDeskCpp.exe RemoteDeskUiAccess.exe
printf %s "$version" > RemoteDeskVersion.txt
[ "$edition" = host ] && printf host > RemoteDeskEdition.txt
files=$(for f in *; do printf '{"name":"%s","sha256":"%s","sizeBytes":%s},' "$f" "$(sha "$f")" "$(size "$f")"; done)
gcab -c -n "$out/payload.cab" ./*
printf '{%s,"files":[%s]}' "$(fields payload "$out/payload.cab")" "${files%,}" > "$out/payload.json"
cd "$out" && "$here/envelope.sh" payload.json > authorization.json
dotnet build "$root/RemoteDeskCppSetup/RemoteDeskCppSetup.csproj" -nologo -v q -p:PayloadDir="$out" -o "$out/build/setup" >/dev/null
cp build/setup/RemoteDeskCppSetup.exe . && sign RemoteDeskCppSetup.exe
printf '{%s}' "$(fields release RemoteDeskCppSetup.exe)" > release-payload.json
"$here/envelope.sh" release-payload.json > release.json
printf 'Versión %s: mejoras de estabilidad.' "$version" > notes.txt
echo "$out"
