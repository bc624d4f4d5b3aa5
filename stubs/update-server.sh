#!/usr/bin/env bash
# Stand-in for the update server (https://updates.example/share/releases/): a plain HTTPS file server
# on 127.0.0.1:443 for a folder holding share/releases/latest.json and the package it names. The serving
# is Python's http.server behind ssl; this script only prepares what it serves:
#   stubs/update-server.sh start [version]  once: a throwaway CA that this machine then trusts and a
#                                           certificate for localhost; then a release zip, a manifest with
#                                           its SHA-256 (version 1.1.0 unless given), and the server in the
#                                           background
#   stubs/update-server.sh stop
# Needs root (port 443, the machine's trust store). Folder: $LSA_UPDATE_ROOT (default /tmp/lsa-update-server).
set -euo pipefail
root=${LSA_UPDATE_ROOT:-/tmp/lsa-update-server}
releases=$root/www/share/releases

stop() {
    if [ -f "$root/server.pid" ]; then
        kill "$(cat "$root/server.pid")" 2>/dev/null || true
        rm -f "$root/server.pid"
    fi
}

case "${1:-}" in
start)
    version=${2:-1.1.0}
    mkdir -p "$releases" "$root/tls"
    if [ ! -f "$root/tls/localhost.crt" ]; then
        cd "$root/tls"
        openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=LanShareAssistant throwaway test CA" \
            -keyout ca.key -out ca.crt 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr 2>/dev/null
        printf 'subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n' > localhost.ext
        openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 \
            -extfile localhost.ext -out localhost.crt 2>/dev/null
        cp ca.crt /usr/local/share/ca-certificates/lanshareassistant-test-ca.crt
        update-ca-certificates >/dev/null
        cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
    fi
    package=LanShareAssistant-$version.zip
    printf '局域网共享助手 %s\n' "$version" > "$root/README.txt"
    rm -f "$releases"/*.zip
    (cd "$root" && python3 -m zipfile -c "$releases/$package" README.txt)
    sha=$(sha256sum "$releases/$package" | cut -d' ' -f1)
    printf '{"version":"%s","fileName":"%s","downloadUrl":"https://localhost/share/releases/%s","sha256":"%s","publishedAt":"%s","summary":"本机测试发布 %s"}\n' \
        "$version" "$package" "$package" "$sha" "$(date +%F)" "$version" > "$releases/latest.json"
    stop
    cd "$root"
    nohup python3 -c '
import functools, http.server, ssl
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory="www")
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("tls/localhost.crt", "tls/localhost.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
' > server.log 2>&1 &
    echo $! > server.pid
    for _ in $(seq 50); do
        curl -sf -o /dev/null https://localhost/share/releases/latest.json && exit 0
        sleep 0.2
    done
    echo "update server did not start:" >&2; cat server.log >&2; exit 1
    ;;
stop)
    stop
    ;;
*)
    echo "usage: $0 start [version] | stop" >&2; exit 2
    ;;
esac
