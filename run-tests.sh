#!/usr/bin/env bash
# The project's one command: installs what this machine lacks, builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"

packages=()
command -v mono >/dev/null || packages+=(mono-complete)
command -v mariadbd >/dev/null || packages+=(mariadb-server)
[ -x /usr/sbin/sshd ] || packages+=(openssh-server)
command -v Xvfb >/dev/null || packages+=(xvfb)
if [ ${#packages[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${packages[@]}" >/dev/null
fi

# MariaDB on localhost:3306 with the host's schema; the user and the password are in setupl.ini.
service mariadb start >/dev/null
mariadb <<'SQL'
DROP DATABASE IF EXISTS zalvetia; CREATE DATABASE zalvetia;
DROP DATABASE IF EXISTS zalvetia_kopija; CREATE DATABASE zalvetia_kopija;
CREATE USER IF NOT EXISTS 'zalvetia'@'localhost' IDENTIFIED BY 'zalvetia';
GRANT ALL ON zalvetia.* TO 'zalvetia'@'localhost';
GRANT ALL ON zalvetia_kopija.* TO 'zalvetia'@'localhost';
SQL
mariadb zalvetia < ZALVETIA/sql/schema.sql

# Test data made here: certificates (openssl), kept out of git in .testdata/.
export ZALVETIA_TESTDATA="$PWD/.testdata"
# What this command starts records its process id in .testdata/*.pid and is ended by that id when
# the command ends; at its start, what an earlier run of this checkout left running.
stop() { for f in "$ZALVETIA_TESTDATA"/*.pid; do [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null || true; done; }
stop
rm -rf "$ZALVETIA_TESTDATA" && mkdir -p "$ZALVETIA_TESTDATA" && cd "$ZALVETIA_TESTDATA"
trap stop EXIT
# A test CA that Mono trusts; certificates from it as name.crt/.key and name.p12 (password "test",
# in the PKCS#12 form that Mono reads).
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZALVETIA test CA" -keyout ca.key -out ca.crt 2>/dev/null
issue() { # name subject [extension lines]
  openssl req -newkey rsa:2048 -nodes -subj "$2" -keyout "$1.key" -out "$1.csr" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\n%b\n' "${3:-}" > "$1.ext"
  openssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile "$1.ext" -out "$1.crt" 2>/dev/null
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
    -inkey "$1.key" -in "$1.crt" -out "$1.p12" -passout pass:test
}
# The user's certificate goes into CurrentUser\My with its key (under Mono ~/.config/.mono, which
# the test run resets): FileSigner signs with it (OU=Signature). Mono does not pair some keys
# with their certificate, so a new one is made until it reports the private key.
for _ in 1 2 3 4 5; do
  issue user "/CN=Test Potpis/OU=Signature/O=ZALVETIA test"
  rm -rf ~/.config/.mono/certs/My ~/.config/.mono/keypairs
  certmgr -importKey -c -p test My user.p12 >/dev/null </dev/null
  certmgr -add -c My user.crt >/dev/null </dev/null
  csharp -e 'var s = new System.Security.Cryptography.X509Certificates.X509Store("My", System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
    s.Open(0); if (!s.Certificates[0].HasPrivateKey) Environment.Exit(1);' && break
done
# The stand-in services' https certificate, for the HZZO host names (which the hosts file points at
# this machine) and localhost; Mono trusts the test CA.
issue server "/CN=e-usluge.hzzo.hr/O=ZALVETIA test" \
  "subjectAltName=DNS:e-usluge.hzzo.hr,DNS:hzzo-infoservisi.gov.hr,DNS:hzzo-portal-test.gov.hr,DNS:localhost\nextendedKeyUsage=serverAuth"
# MariaDB offers TLS with that certificate, for the clients that ask for it.
install -d -o mysql -m 700 /etc/mysql/zalvetia-tls && install -o mysql -m 600 server.crt server.key /etc/mysql/zalvetia-tls/
printf '[mariadbd]\nssl_cert=/etc/mysql/zalvetia-tls/server.crt\nssl_key=/etc/mysql/zalvetia-tls/server.key\n' > /etc/mysql/mariadb.conf.d/99-zalvetia-tls.cnf
service mariadb restart >/dev/null
grep -q 'e-usluge.hzzo.hr' /etc/hosts || echo '127.0.0.1 e-usluge.hzzo.hr hzzo-infoservisi.gov.hr hzzo-portal-test.gov.hr' >> /etc/hosts
rm -rf ~/.config/.mono/new-certs ~/.config/.mono/certs/Trust
cert-sync --quiet --user ca.crt
# The RSA certificate (key encipherment) that HzzoPrilozi.Pripremi encrypts for.
issue hzzo "/CN=HZZO test/O=ZALVETIA test" "keyUsage=keyEncipherment,dataEncipherment"

# SFTP: OpenSSH on 127.0.0.1:2222 with its own host key, internal-sftp and a password user; the
# settings JSON that the code reads pins that host key.
id zsftp >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin zsftp
echo 'zsftp:zsftp-test' | chpasswd
rm -rf /home/zsftp/upload /home/zsftp/spec
install -d -o zsftp -m 755 /home/zsftp/upload /home/zsftp/spec
ssh-keygen -q -t ed25519 -N '' -f ssh_host_ed25519_key
cat > sshd_config <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $PWD/ssh_host_ed25519_key
PidFile $PWD/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
Subsystem sftp internal-sftp
CONF
mkdir -p /run/sshd
/usr/sbin/sshd -f "$PWD/sshd_config"
read -r bits fingerprint _ < <(ssh-keygen -lf ssh_host_ed25519_key.pub)
printf '{"Host":"localhost","Port":2222,"User":"zsftp","Password":"zsftp-test","HostKey":"ssh-ed25519 %s %s"}' \
  "$bits" "$fingerprint" > sftp.json
cd - >/dev/null

# An X display for the Windows Forms progress window.
Xvfb :99 -nolisten tcp >/dev/null 2>&1 &
echo $! > "$ZALVETIA_TESTDATA/xvfb.pid"
export DISPLAY=:99
for _ in $(seq 20); do [ -S /tmp/.X11-unix/X99 ] && break; sleep 0.5; done

# Backslash paths (the host passes Windows paths) resolve under Mono.
export MONO_IOMAP=all

dotnet build ZALVETIA.slnx -nologo -v q

# The stand-in for the outside services (stubs/Services), stopped when this command ends.
dotnet stubs/Services/bin/Debug/net10.0/Services.dll &
echo $! > "$ZALVETIA_TESTDATA/services.pid"
for _ in $(seq 60); do curl -s -o /dev/null http://localhost:5080/ && break; sleep 0.5; done
dotnet test ZALVETIA.slnx --no-build -nologo
