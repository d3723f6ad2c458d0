#!/usr/bin/env bash
# Stand-in for the release storage and the statistics collector, which this machine can't reach:
# FirstVDS S3 (firsts3.ru) and its backup web host, Yandex Object Storage and its CDN, the Google
# Drive download host and the stats-endpoint.txt host. A local CA and one certificate for those
# names, the CA trusted by Mono, /etc/hosts lines pointing them at 127.0.0.1, and Debian's nginx
# on 443 serving the release tool's folder. POST /install-completed keeps each body as a file in
# <state>/reports and answers 204. `touch <state>/firstvds-down` makes firsts3.ru answer 503.
#   stubs/storage.sh <release folder> <state folder>
set -euo pipefail
release=$(realpath "$1"); mkdir -p "$2"; state=$(realpath "$2")
hosts="firsts3.ru releases-backup.example storage.yandexcloud.net cdn.releases.example drive.usercontent.google.com drive.google.com stats.releases.example"

if [ ! -e "$state/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CalteLor stand-in CA $(date +%s)" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=firsts3.ru" -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\n' "$(for h in $hosts; do printf 'DNS:%s,' "$h"; done | sed 's/,$//')" > "$state/san.ext"
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 3650 -extfile "$state/san.ext" -out "$state/server.crt" 2>/dev/null
fi
if ! cmp -s "$state/ca.crt" /usr/local/share/ca-certificates/caltelor-stand-in.crt; then
  cp "$state/ca.crt" /usr/local/share/ca-certificates/caltelor-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
for h in $hosts; do grep -q "^127.0.0.1 $h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts; done

mkdir -p "$state/reports" "$state/logs"
cat > "$state/nginx.conf" <<CONF
pid $state/nginx.pid;
error_log $state/logs/error.log;
events {}
http {
  access_log $state/logs/access.log;
  types { application/json json; }
  default_type application/octet-stream;
  ssl_certificate $state/server.crt;
  ssl_certificate_key $state/server.key;
  server { listen 443 ssl; server_name firsts3.ru storage.yandexcloud.net;
    location /quabeno/ { if (-f $state/firstvds-down) { set \$down "\$host"; } if (\$down = firsts3.ru) { return 503; } alias $release/; } }
  server { listen 443 ssl; server_name cdn.releases.example releases-backup.example; root $release; }
  server { listen 443 ssl; server_name drive.usercontent.google.com drive.google.com; root $release;
    location = /download { try_files /drive/\$arg_id =404; } }
  server { listen 443 ssl; server_name stats.releases.example;
    location = /install-completed { client_body_in_file_only on; client_body_temp_path $state/reports;
      proxy_pass http://127.0.0.1:8443/; } }
  server { listen 127.0.0.1:8443; location / { return 204; } }
}
CONF
if [ -e "$state/nginx.pid" ] && kill -0 "$(cat "$state/nginx.pid")" 2>/dev/null; then
  nginx -c "$state/nginx.conf" -s reload
else
  nginx -c "$state/nginx.conf"
fi
