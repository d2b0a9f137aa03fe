#!/usr/bin/env bash
# Stand-in publisher's signature: prints the envelope that ReleaseAuthorization.Read verifies for a
# payload file, signed (RSA PKCS#1 v1.5, SHA-256) with the stand-in release key.
# Usage: envelope.sh PAYLOAD_FILE [KEY_ID]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
printf '{"schema":1,"keyId":"%s","payload":"%s","signature":"%s"}' "${2:-standin-2026}" \
  "$(base64 -w0 "$1")" "$(openssl dgst -sha256 -sign "$here/release-key.pem" "$1" | base64 -w0)"
