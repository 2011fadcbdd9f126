#!/usr/bin/env python3
# Stand-in for the gateway's account check: the user is a device client id (40 hex digits) and
# the password a token whose payload names a subject.
import base64, json, re, sys

user, password = open(sys.argv[1]).read().split('\n')[:2]
try:
    payload = password.split('.')[1]
    subject = json.loads(base64.urlsafe_b64decode(payload + '=' * (-len(payload) % 4))).get('sub')
except Exception:
    subject = None
sys.exit(0 if re.fullmatch('[0-9a-f]{40}', user) and subject else 1)
