#!/usr/bin/env python3
"""Stand-in for the shop's SMTP server (settings smtp_host, smtp_port, smtp_user, smtp_pass), on
this machine: Debian's aiosmtpd on loopback with no TLS, keeping every mail it receives in a
Maildir. It offers AUTH without TLS and accepts only the given login and password.
Usage: smtp_server.py PORT MAILDIR USER PASS
"""
import sys
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

port, maildir, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3].encode(), sys.argv[4].encode()


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = (auth_data.login, auth_data.password) == (user, password)
    return AuthResult(success=ok, handled=False)


Controller(Mailbox(maildir), hostname="127.0.0.1", port=port, authenticator=authenticate, auth_require_tls=False).start()
threading.Event().wait()
