#!/usr/bin/env bash
# Machine setup for the support-site stand-in (stubs/SupportSite), which stands in for the vendor's support site.
# Points this machine at it without changing the addresses in the code: the hosts file maps support.vendor.example
# and download.vendor.example to the stand-in's loopback address, and the stand-in serves a certificate for both
# names issued by a CA made here and trusted by this machine (the OpenSSL store that .NET reads).
# Run as root; idempotent. Usage: setup.sh [ADDRESS]   (default 127.0.0.2)
set -euo pipefail

address=${1:-127.0.0.2}
names=(support.vendor.example download.vendor.example)
dir=/etc/ibmgmt-support-site                                     # site.crt and site.key, served by the stand-in
ca=/usr/local/share/ca-certificates/ibmgmt-support-site-ca.crt   # the CA this machine trusts

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    apt-get update -qq && apt-get install -y -qq openssl ca-certificates >/dev/null
fi

# hosts file: one line per name, to the stand-in's address
for name in "${names[@]}"; do
    if ! grep -qE "^${address//./\\.}[[:space:]]+${name//./\\.}([[:space:]]|$)" /etc/hosts; then
        # /etc/hosts may be a mount point: rewrite it in place
        hosts=$(grep -vE "[[:space:]]${name//./\\.}([[:space:]]|$)" /etc/hosts || true)
        printf '%s\n%s %s\n' "$hosts" "$address" "$name" > /etc/hosts
    fi
done

# certificate: a CA (its key is thrown away once the site certificate is signed) and the site's certificate
if [ ! -f "$ca" ] || [ ! -f "$dir/site.key" ] || ! openssl verify -CAfile "$ca" "$dir/site.crt" >/dev/null 2>&1 \
    || ! openssl x509 -in "$dir/site.crt" -noout -checkend 86400 >/dev/null; then
    mkdir -p "$dir"
    tmp=$(mktemp -d)
    trap 'rm -rf "$tmp"' EXIT
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=IBMgmt support-site stand-in CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -keyout "$tmp/ca.key" -out "$tmp/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=${names[0]}" -keyout "$dir/site.key" -out "$tmp/site.csr" 2>/dev/null
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' \
        "$(printf 'DNS:%s,' "${names[@]}" | sed 's/,$//')" > "$tmp/ext"
    openssl x509 -req -in "$tmp/site.csr" -CA "$tmp/ca.crt" -CAkey "$tmp/ca.key" -CAcreateserial -days 825 \
        -extfile "$tmp/ext" -out "$dir/site.crt" 2>/dev/null
    chmod 600 "$dir/site.key"
    cp "$tmp/ca.crt" "$ca"
    update-ca-certificates >/dev/null 2>&1
fi
echo "support-site stand-in: ${names[*]} -> $address; certificate $dir/site.crt (CA $ca)"
