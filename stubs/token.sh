#!/usr/bin/env bash
# Stand-in for the sign-in service: prints a bearer token (JWT, HS256, valid one hour) for
# USER_ID APPLICATION_ID [ROLE...], signed with the development Jwt:Key of appsettings.json;
# JWT_KEY overrides the key.
# Usage: stubs/token.sh USER_ID APPLICATION_ID [ROLE...]
set -euo pipefail
key=${JWT_KEY:-development-signing-key-change-me-0123456789}
user=$1 application=$2
shift 2
roles=$(for role in "$@"; do printf '"%s",' "$role"; done)
b64() { openssl base64 -A | tr '+/' '-_' | tr -d '='; }
header=$(printf '{"alg":"HS256","typ":"JWT"}' | b64)
payload=$(printf '{"sub":"%s","application_id":"%s","role":[%s],"exp":%d}' \
  "$user" "$application" "${roles%,}" $(($(date +%s) + 3600)) | b64)
signature=$(printf '%s.%s' "$header" "$payload" | openssl dgst -sha256 -hmac "$key" -binary | b64)
echo "$header.$payload.$signature"
