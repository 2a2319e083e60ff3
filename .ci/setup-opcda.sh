# OPC DA: builds and runs the in-process client example (examples/OpcDaClient) against a started
# program; its output (values read, callbacks received) goes to the CI log.
INDUSTRY_HTTP_PORT=$(free_port) INDUSTRY_HTTPS_PORT=$(free_port) INDUSTRY_DATA_DIR=$(mktemp -d) \
    dotnet run --project examples/OpcDaClient 2>&1 | grep -E '^(GetStatus|Browse|Add|SetActive|Advise|Sync|GetState|Remove|  callback)' \
    || return 1
[ "${PIPESTATUS[0]}" -eq 0 ] || { echo "OPC DA example failed"; return 1; }
