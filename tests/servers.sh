#!/bin/bash
# Starts the local servers that the tests and the README's example use, from Debian's packages:
# sshd on 127.0.0.1:2222 (password, exec, sftp) and vsftpd on 127.0.0.1:2121 (plain FTP and explicit FTPS),
# for the local test user rftest / rftest-pass. Run as root; a server already up is left as it is.
# Stop them with: kill $(cat $D/sshd.pid $D/vsftpd.pid)
set -e
D=${SERVERS_DIR:-/tmp/remoteflow-servers} U=rftest PW=rftest-pass   # D must be an absolute path (sshd re-exec)
if ! [ -x /usr/sbin/sshd ] || ! [ -x /usr/sbin/vsftpd ] || ! type -P openssl >/dev/null; then
  R=/usr/sbin/policy-rc.d   # keep apt from starting the system ssh/vsftpd services on :22/:21
  [ -e $R ] || { printf '#!/bin/sh\nexit 101\n' >$R; chmod +x $R; trap "rm -f $R" EXIT; }
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server vsftpd openssl >/dev/null
fi
id $U >/dev/null 2>&1 || useradd -m -s /bin/bash $U   # shell must be in /etc/shells (vsftpd pam_shells)
echo "$U:$PW" | chpasswd
mkdir -p $D/empty && mkdir -pm755 /run/sshd
[ -f $D/hostkey ] || ssh-keygen -q -t ed25519 -N '' -f $D/hostkey
[ -f $D/ftp.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=127.0.0.1 \
  -keyout $D/ftp.key -out $D/ftp.pem 2>/dev/null
cat >$D/sshd_config <<EOF
Port 2222
ListenAddress 127.0.0.1
HostKey $D/hostkey
PidFile $D/sshd.pid
PasswordAuthentication yes
Subsystem sftp internal-sftp
EOF
cat >$D/vsftpd.conf <<EOF
listen=YES
listen_address=127.0.0.1
listen_port=2121
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pam_service_name=vsftpd
secure_chroot_dir=$D/empty
seccomp_sandbox=NO
pasv_min_port=30000
pasv_max_port=30009
ssl_enable=YES
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
rsa_cert_file=$D/ftp.pem
rsa_private_key_file=$D/ftp.key
EOF
up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
up 2222 || /usr/sbin/sshd -f $D/sshd_config -E $D/sshd.log
# vsftpd writes its "500 OOPS" startup errors to fd 0, hence <> (read-write) on the log
up 2121 || { setsid /usr/sbin/vsftpd $D/vsftpd.conf <>$D/vsftpd.log >&0 2>&0 & echo $! >$D/vsftpd.pid; }
for p in 2222 2121; do
  for i in $(seq 100); do up $p && continue 2; sleep .2; done
  echo "port $p not up, see $D/*.log" >&2; exit 1
done
echo "up; stop with: kill \$(cat $D/sshd.pid $D/vsftpd.pid)"
