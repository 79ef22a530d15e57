#!/bin/sh
# Stand-in: signs the stand-in update feed (stubs/update/guncelleme.json) with the stand-in key
# imza-anahtari.pem, as the release feed is signed with its maker's key. After changing ceviri.json
# or wiki.json, put their new hashes (printed first) into guncelleme.json, then run this again.
# Writes guncelleme.json.sig: base64 of the RSA PKCS#1 v1.5 SHA-256 signature of the file's bytes.
set -e
cd "$(dirname "$0")"
sha256sum ceviri.json wiki.json
openssl dgst -sha256 -sign imza-anahtari.pem -out guncelleme.json.bin guncelleme.json
openssl rsa -in imza-anahtari.pem -pubout -out guncelleme.pub.pem 2>/dev/null
openssl dgst -sha256 -verify guncelleme.pub.pem -signature guncelleme.json.bin guncelleme.json
base64 -w0 guncelleme.json.bin > guncelleme.json.sig
rm guncelleme.json.bin guncelleme.pub.pem
