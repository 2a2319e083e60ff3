# Modbus peer: Debian python3-pymodbus (stubs/modbus-peer/peer.py, started by each test on its own
# loopback port with /usr/bin/python3); socat gives the pseudo-terminal pair of the serial test.
apt_install python3-pymodbus socat
