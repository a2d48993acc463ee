#!/usr/bin/env bash
# SMS ağ geçidi stand-in'i (stubs/sms-gecidi): 127.0.0.1:5097, her istek $MK_SMS_KAYIT (/tmp/mk-sms/istekler.jsonl) dosyasına yazılır.
set -e
cd "$(dirname "$0")/.."
if ! (exec 3<>/dev/tcp/127.0.0.1/5097) 2>/dev/null; then
  (setsid python3 stubs/sms-gecidi/sms_gecidi.py 5097 >/tmp/mk-sms.log 2>&1 &)
  for i in $(seq 1 20); do (exec 3<>/dev/tcp/127.0.0.1/5097) 2>/dev/null && break; sleep 0.3; done
fi
