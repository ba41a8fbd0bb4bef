#!/usr/bin/env bash
# The project's one command: installs what this machine lacks, builds everything and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"

packages=()
command -v mono >/dev/null || packages+=(mono-complete)
command -v mariadbd >/dev/null || packages+=(mariadb-server)
[ -x /usr/sbin/sshd ] || packages+=(openssh-server)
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
mariadb zalvetia < 001_ZALVETIA/sql/schema.sql

# Test data made here: certificates (openssl), kept out of git in .testdata/.
export ZALVETIA_TESTDATA="$PWD/.testdata"
[ -f "$ZALVETIA_TESTDATA/sshd.pid" ] && kill "$(cat "$ZALVETIA_TESTDATA/sshd.pid")" 2>/dev/null || true
rm -rf "$ZALVETIA_TESTDATA" && mkdir -p "$ZALVETIA_TESTDATA" && cd "$ZALVETIA_TESTDATA"
p12() { # name subject [openssl-req-options...]: a self-signed certificate as name.p12 that Mono can read
  local name=$1 subject=$2; shift 2
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "$subject" -keyout "$name.key" -out "$name.crt" "$@" 2>/dev/null
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
    -inkey "$name.key" -in "$name.crt" -out "$name.p12" -passout pass:test
}
# The file-signing certificate goes into CurrentUser\My with its key (under Mono ~/.config/.mono),
# which the test run resets.
p12 sign "/CN=Test Potpis/OU=Signature/O=ZALVETIA test"
rm -rf ~/.config/.mono/certs/My ~/.config/.mono/keypairs
certmgr -importKey -c -p test My sign.p12 >/dev/null </dev/null
certmgr -add -c My sign.crt >/dev/null </dev/null
# The RSA certificate (key encipherment) that HzzoPrilozi.Pripremi encrypts for.
p12 hzzo "/CN=HZZO test/O=ZALVETIA test" -addext "keyUsage=keyEncipherment,dataEncipherment"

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

# Backslash paths (the host passes Windows paths) resolve under Mono.
export MONO_IOMAP=all

dotnet build ZALVETIA.slnx -nologo -v q
dotnet test ZALVETIA.slnx --no-build -nologo
