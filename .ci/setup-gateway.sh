# Gateway peers: a mosquitto MQTT broker on a free loopback port (DORMELOR_TEST_MQTT_PORT).
apt_install mosquitto mosquitto-clients
GW_MQTT_DIR=$(mktemp -d)
export DORMELOR_TEST_MQTT_PORT=$(free_port)
printf 'listener %s 127.0.0.1\nallow_anonymous true\npersistence false\n' "$DORMELOR_TEST_MQTT_PORT" > "$GW_MQTT_DIR/m.conf"
/usr/sbin/mosquitto -c "$GW_MQTT_DIR/m.conf" >"$GW_MQTT_DIR/log" 2>&1 &
GW_MQTT_PID=$!
export DORMELOR_TEST_MOSQUITTO=/usr/sbin/mosquitto   # the tests start their own broker for "broker gone"
wait_port $DORMELOR_TEST_MQTT_PORT
CI_STOP+=("kill $GW_MQTT_PID; rm -rf $GW_MQTT_DIR")
