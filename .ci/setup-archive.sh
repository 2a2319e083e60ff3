# Archive peers: PostgreSQL 15, MariaDB, sshd (tunnel) and InfluxDB 1.6, each on a loopback
# port with its data in a temp dir. Exports DORMELOR_TEST_{PG,MY,INFLUX,SSH}_* for tests/ArchiveTests.cs.
apt_install postgresql mariadb-server openssh-server influxdb
ARCH_DIR=$(mktemp -d /tmp/dormelor-archive.XXXXXX); chmod 755 "$ARCH_DIR"

# PostgreSQL: initdb as postgres, pg_ctl on a free port, user/db dormelor with a password
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
export DORMELOR_TEST_PG_PORT=$(free_port) DORMELOR_TEST_PG_USER=dormelor DORMELOR_TEST_PG_PASSWORD=pgtest-pw DORMELOR_TEST_PG_DB=dormelor
install -d -o postgres "$ARCH_DIR/pg"
su postgres -s /bin/bash -c "echo pgadmin > $ARCH_DIR/pg/pw && $PG_BIN/initdb -D $ARCH_DIR/pg/data -A md5 -U postgres --pwfile=$ARCH_DIR/pg/pw >/dev/null"
su postgres -s /bin/sh -c "$PG_BIN/pg_ctl -D $ARCH_DIR/pg/data -l $ARCH_DIR/pg/log -w -o '-h 127.0.0.1 -p $DORMELOR_TEST_PG_PORT -k $ARCH_DIR/pg' start >/dev/null"
PGPASSWORD=pgadmin psql -h 127.0.0.1 -p $DORMELOR_TEST_PG_PORT -U postgres -qc "CREATE USER dormelor PASSWORD '$DORMELOR_TEST_PG_PASSWORD'" -c "CREATE DATABASE dormelor OWNER dormelor" postgres >/dev/null
CI_STOP+=("su postgres -s /bin/sh -c '$PG_BIN/pg_ctl -D $ARCH_DIR/pg/data -m fast stop'")

# MariaDB: own datadir, runs as root, user/db dormelor
export DORMELOR_TEST_MY_PORT=$(free_port) DORMELOR_TEST_MY_USER=dormelor DORMELOR_TEST_MY_PASSWORD=mytest-pw DORMELOR_TEST_MY_DB=dormelor
mariadb-install-db --user=root --datadir="$ARCH_DIR/my" --auth-root-authentication-method=socket >/dev/null 2>&1
mariadbd --no-defaults --user=root --datadir="$ARCH_DIR/my" --bind-address=127.0.0.1 --port=$DORMELOR_TEST_MY_PORT \
  --socket="$ARCH_DIR/my.sock" --pid-file="$ARCH_DIR/my.pid" --skip-log-bin >"$ARCH_DIR/my.log" 2>&1 &
CI_STOP+=("kill $!"); wait_port $DORMELOR_TEST_MY_PORT
mariadb --socket="$ARCH_DIR/my.sock" -uroot -e "DROP USER IF EXISTS ''@'localhost'; DROP USER IF EXISTS ''@'$(hostname)'; CREATE DATABASE dormelor; CREATE USER 'dormelor'@'%' IDENTIFIED BY '$DORMELOR_TEST_MY_PASSWORD'; GRANT ALL ON dormelor.* TO 'dormelor'@'%';"

# InfluxDB 1.6: HTTP on a free port, no auth, database dormelor
export DORMELOR_TEST_INFLUX_PORT=$(free_port) DORMELOR_TEST_INFLUX_DB=dormelor
cat > "$ARCH_DIR/influx.conf" <<CONF
reporting-disabled = true
bind-address = "127.0.0.1:$(free_port)"
[meta]
  dir = "$ARCH_DIR/influx/meta"
[data]
  dir = "$ARCH_DIR/influx/data"
  wal-dir = "$ARCH_DIR/influx/wal"
[http]
  bind-address = "127.0.0.1:$DORMELOR_TEST_INFLUX_PORT"
  log-enabled = false
CONF
influxd -config "$ARCH_DIR/influx.conf" >"$ARCH_DIR/influx.log" 2>&1 &
CI_STOP+=("kill $!"); wait_port $DORMELOR_TEST_INFLUX_PORT
for _ in $(seq 1 50); do curl -sf -XPOST "http://127.0.0.1:$DORMELOR_TEST_INFLUX_PORT/query" --data-urlencode "q=CREATE DATABASE dormelor" >/dev/null && break; sleep 0.2; done

# sshd: test user with a key, forwarding allowed; host-key fingerprint exported
export DORMELOR_TEST_SSH_PORT=$(free_port) DORMELOR_TEST_SSH_USER=dormelortunnel DORMELOR_TEST_SSH_KEY="$ARCH_DIR/ssh/id_rsa"
id $DORMELOR_TEST_SSH_USER >/dev/null 2>&1 || useradd -m -s /bin/sh $DORMELOR_TEST_SSH_USER
usermod -p '*' $DORMELOR_TEST_SSH_USER  # key only, but not a locked account
mkdir -p "$ARCH_DIR/ssh" /run/sshd
ssh-keygen -q -t ed25519 -N '' -f "$ARCH_DIR/ssh/host_ed25519"
ssh-keygen -q -m PEM -t rsa -b 2048 -N '' -f "$DORMELOR_TEST_SSH_KEY"
cp "$DORMELOR_TEST_SSH_KEY.pub" "$ARCH_DIR/ssh/authorized_keys"; chmod 644 "$ARCH_DIR/ssh/authorized_keys"
export DORMELOR_TEST_SSH_HOSTKEY=$(ssh-keygen -lf "$ARCH_DIR/ssh/host_ed25519.pub" -E sha256 | awk '{print $2}')
cat > "$ARCH_DIR/ssh/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $DORMELOR_TEST_SSH_PORT
HostKey $ARCH_DIR/ssh/host_ed25519
PidFile $ARCH_DIR/ssh/sshd.pid
AuthorizedKeysFile $ARCH_DIR/ssh/authorized_keys
StrictModes no
PasswordAuthentication no
UsePAM no
AllowTcpForwarding yes
CONF
/usr/sbin/sshd -D -e -f "$ARCH_DIR/ssh/sshd_config" 2>"$ARCH_DIR/ssh/log" &
CI_STOP+=("kill $!"); wait_port $DORMELOR_TEST_SSH_PORT

# InfluxDB 1.6 has no /health (the target's Test asks it first) and no v2 write: a small front adds them
export DORMELOR_TEST_INFLUX_FRONT_PORT=$(free_port) DORMELOR_TEST_INFLUX_TOKEN=influx-test-token
/usr/bin/python3 stubs/influx-front/influx_front.py $DORMELOR_TEST_INFLUX_FRONT_PORT $DORMELOR_TEST_INFLUX_PORT $DORMELOR_TEST_INFLUX_TOKEN &
CI_STOP+=("kill $!"); wait_port $DORMELOR_TEST_INFLUX_FRONT_PORT
