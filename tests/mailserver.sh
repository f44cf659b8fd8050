#!/usr/bin/env bash
# Starts the test mail server: Debian's dovecot-imapd on 127.0.0.1:143, with its config, state and
# mail in a folder of its own (MAILSERVER_DIR, /tmp/imapagent-dovecot by default). It installs
# dovecot-imapd when missing and does nothing when something already answers on port 143.
set -e
dir=${MAILSERVER_DIR:-/tmp/imapagent-dovecot}
if (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null; then
    echo "mailserver: something already answers on 127.0.0.1:143"
    exit 0
fi
if ! command -v dovecot >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q dovecot-imapd
fi
mkdir -p "$dir/mail" "$dir/run" "$dir/state"
# The users: demo.user is the login of the sample site file and of RunAging.ManageFolder.
cat > "$dir/passwd" <<USERS
demo.user:{PLAIN}PASSWORD_PLACEHOLDER
test.user:{PLAIN}test.pass
USERS
cat > "$dir/dovecot.conf" <<CONF
protocols = imap
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
base_dir = $dir/run
state_dir = $dir/state
log_path = $dir/dovecot.log
mail_location = maildir:$dir/mail/%u
first_valid_uid = 1
default_internal_user = nobody
default_login_user = nobody
passdb {
  driver = passwd-file
  args = scheme=PLAIN $dir/passwd
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$dir/mail/%u
}
CONF
chown -R nobody:nogroup "$dir/mail"
# Nothing answers on port 143, so a master.pid left by an earlier run is stale; its PID may belong to
# another process by now, and dovecot would then refuse to start.
rm -f "$dir/run/master.pid"
# Its output goes to its log, so that no pipe of the caller stays open behind it.
dovecot -c "$dir/dovecot.conf" </dev/null >/dev/null 2>&1
for i in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/143) 2>/dev/null && { echo "mailserver: dovecot answers on 127.0.0.1:143"; exit 0; }
    sleep 0.2
done
echo "mailserver: dovecot did not start; see $dir/dovecot.log" >&2
exit 1
