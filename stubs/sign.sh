#!/usr/bin/env bash
# Stand-in for the maker's code signing: test-signs zup.exe and DumpProc.exe with a throwaway
# self-made certificate whose common name is the first of WeldeVelCertificates.WELDEVEL_COMMON_NAMES.
# It writes detached CMS signatures <file>.p7s beside them (Certificates checks those); the key is
# not kept. Run it again after changing either helper.
set -eu
cd "$(dirname "$0")"
key=$(mktemp -d)
trap 'rm -rf "$key"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=WeldeVel Software Technologies Ltd." \
    -keyout "$key/key.pem" -out "$key/cert.pem" 2>/dev/null
for helper in zup.exe DumpProc.exe; do
    openssl cms -sign -binary -md sha256 -in "$helper" -signer "$key/cert.pem" -inkey "$key/key.pem" \
        -outform DER -out "$helper.p7s"
done
