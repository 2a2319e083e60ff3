# OPC UA: the test client (npm node-opcua) in stubs/opcua-client; OpcUaTests spawn it with node.
apt_install nodejs
command -v npm >/dev/null || apt_install npm
(cd stubs/opcua-client && npm install --no-audit --no-fund --loglevel=error) || return 1
export DORMELOR_TEST_OPCUA_CLIENT="$PWD/stubs/opcua-client/client.js"
