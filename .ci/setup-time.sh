# Time sync: Debian's chrony serving NTP on 127.0.0.1 from its local clock (stratum 8),
# without touching the system clock (-x). Tests read DORMELOR_TEST_NTP_PORT.
apt_install chrony
_chr=$(mktemp -d)
DORMELOR_TEST_NTP_PORT=$(free_port)
cat > "$_chr/chrony.conf" <<CONF
port $DORMELOR_TEST_NTP_PORT
bindaddress 127.0.0.1
allow 127.0.0.1
local stratum 8
cmdport 0
pidfile $_chr/chronyd.pid
driftfile $_chr/drift
CONF
/usr/sbin/chronyd -x -d -f "$_chr/chrony.conf" >"$_chr/log" 2>&1 &
_chr_pid=$!
CI_STOP+=("kill $_chr_pid")
export DORMELOR_TEST_NTP_PORT
sleep 1
