# Notification peers: an SMTP server (Debian's aiosmtpd, printing each message to its log) and the
# SMS gateway stand-in (stubs/sms-gateway), both on free loopback ports.
apt_install python3-aiosmtpd
export DORMELOR_TEST_SMTP_PORT=$(free_port) DORMELOR_TEST_SMTP_LOG=$(mktemp)
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:$DORMELOR_TEST_SMTP_PORT >"$DORMELOR_TEST_SMTP_LOG" 2>&1 &
CI_STOP+=("kill $!")
export DORMELOR_TEST_SMS_PORT=$(free_port) DORMELOR_TEST_SMS_STUB=$PWD/stubs/sms-gateway/sms_gateway.py
/usr/bin/python3 stubs/sms-gateway/sms_gateway.py $DORMELOR_TEST_SMS_PORT X-Api-Key sms-test-key &
CI_STOP+=("kill $!")
sleep 1
