#!/usr/bin/env bash
# A stand-in for the online-ordering FTPS mailbox server: Debian's vsftpd on 127.0.0.1 with explicit
# TLS (AUTH TLS) required for logins and data, passive mode, one local login chrooted to the mailbox
# folder. Mono's FtpWebRequest closes TLS data connections without a TLS shutdown, so vsftpd is told
# not to insist on one. Run it as root; it stays in the foreground (the caller backgrounds it and stops it by PID).
#
# It keeps its files in FTPS_DIR (default .run/ftps): a self-signed certificate for 127.0.0.1 and
# localhost (made once, then trusted on this machine: the system CA list and Mono's store through
# cert-sync, so FtpWebRequest accepts it), the login's password (made once), vsftpd.conf and
# vsftpd.log, and mailbox/, the FTPS root the service host's FtpsMailbox reads and writes.
#   FTPS_PORT (default 2121), FTPS_USER (default norrelix-ftps), FTPS_PASSWORD (default: the saved one)
set -eu
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
DIR="${FTPS_DIR:-$ROOT/.run/ftps}"
PORT="${FTPS_PORT:-2121}"
LOGIN="${FTPS_USER:-norrelix-ftps}"
mkdir -p "$DIR/mailbox" /var/run/vsftpd/empty

if [ ! -s "$DIR/cert.pem" ] || [ ! -s "$DIR/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=NORRELIX FTPS mailbox stand-in" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
  chmod 600 "$DIR/key.pem"
fi
# The address is also a DNS name in the certificate because Mono's TLS checks the host only against
# DNS names. Trusted on this machine: the system list, and Mono's own store, which Mono's TLS checks.
if ! cmp -s "$DIR/cert.pem" /usr/local/share/ca-certificates/norrelix-ftps.crt; then
  cp "$DIR/cert.pem" /usr/local/share/ca-certificates/norrelix-ftps.crt
  update-ca-certificates >/dev/null 2>&1
fi
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null

if [ -n "${FTPS_PASSWORD:-}" ]; then printf '%s' "$FTPS_PASSWORD" > "$DIR/password"; fi
if [ ! -s "$DIR/password" ]; then head -c 18 /dev/urandom | base64 | tr -d '/+=\n' > "$DIR/password"; fi
chmod 600 "$DIR/password"
# The login has no shell; its own PAM service checks only the password, so it needs none.
id -u "$LOGIN" >/dev/null 2>&1 || useradd -r -M -d "$DIR/mailbox" -s /usr/sbin/nologin "$LOGIN"
echo "$LOGIN:$(cat "$DIR/password")" | chpasswd
# The inbound folders a person drops order and customer files into belong to the login, so the
# service can remove a file once it has acknowledged it.
mkdir -p "$DIR/mailbox/orders" "$DIR/mailbox/customers"
chown -R "$LOGIN" "$DIR/mailbox"
printf 'auth required pam_unix.so\naccount required pam_unix.so\nsession required pam_unix.so\n' > /etc/pam.d/norrelix-ftps
echo "$LOGIN" > "$DIR/user_list"

cat > "$DIR/vsftpd.conf" <<EOF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$PORT
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
chroot_local_user=YES
allow_writeable_chroot=YES
local_root=$DIR/mailbox
userlist_enable=YES
userlist_deny=NO
userlist_file=$DIR/user_list
pam_service_name=norrelix-ftps
ssl_enable=YES
rsa_cert_file=$DIR/cert.pem
rsa_private_key_file=$DIR/key.pem
allow_anon_ssl=NO
force_local_logins_ssl=YES
force_local_data_ssl=YES
ssl_tlsv1=YES
ssl_sslv2=NO
ssl_sslv3=NO
require_ssl_reuse=NO
strict_ssl_read_eof=NO
strict_ssl_write_shutdown=NO
ssl_ciphers=HIGH
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40100
pasv_max_port=40199
port_enable=NO
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
xferlog_enable=YES
vsftpd_log_file=$DIR/vsftpd.log
EOF
echo "FTPS mailbox stand-in: ftps (explicit TLS) on 127.0.0.1:$PORT, user $LOGIN, password $(cat "$DIR/password"), folder $DIR/mailbox"
exec vsftpd "$DIR/vsftpd.conf"
