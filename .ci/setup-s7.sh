# Siemens S7: the PLC stand-in (stubs/s7-plc, npm node-snap7 S7Server) on 127.0.0.1:102 (needs root).
apt_install nodejs python3 make g++
command -v npm >/dev/null || apt_install npm
( cd stubs/s7-plc && npm_config_nodedir=/usr npm install --no-audit --no-fund --silent ) || return 1
node stubs/s7-plc/plc.js > /tmp/s7-plc.log 2>&1 &
S7_PLC_PID=$!
CI_STOP+=("kill $S7_PLC_PID")
wait_port 102 || { cat /tmp/s7-plc.log; return 1; }
export DORMELOR_TEST_S7_HOST=127.0.0.1
