#!/usr/bin/env python3
# Stand-in for the maker's connector process that SelfHosted starts. Reads one JSON command
# on stdin, connects over TLS to config.addr as config.tls says, sends the command (with
# config.auth) as one line, reads the server's status line, then relays the server's bytes to
# stdout. A failed connection is written as an EventsConnection line with error/error_kind, the
# way SelfHosted parses it. Exit 0 done, 1 connection lost, 2 refused or failed.
import json, socket, ssl, sys
from urllib.parse import urlsplit


def log(text):
    sys.stderr.write("connector: " + text + "\n")
    sys.stderr.flush()


def fail(kind, error, **extra):
    log(error)
    sys.stdout.write(json.dumps({"kind": "EventsConnection", "data": dict(error=error, error_kind=kind, **extra)}) + "\n")
    sys.stdout.flush()
    sys.exit(2)


def presented_pem(host, port):
    context = ssl.create_default_context()
    context.check_hostname = False
    context.verify_mode = ssl.CERT_NONE
    with socket.create_connection((host, port), timeout=10) as raw, context.wrap_socket(raw, server_hostname=host) as tls:
        return ssl.DER_cert_to_PEM_cert(tls.getpeercert(binary_form=True))


def connect(config):
    given = config.get("addr") or ""
    addr = urlsplit(given if "://" in given else "https://" + given)  # host:port or a URL
    host, port = addr.hostname, addr.port or 443
    if addr.scheme != "https" or not host:
        fail("address", "Bad address: %s" % config.get("addr"))
    tls = config.get("tls") or {}
    context = ssl.create_default_context(cadata=tls.get("ca_certificates_pem") or None)
    context.check_hostname = bool(tls.get("verify_server_name", True))
    try:
        raw = socket.create_connection((host, port), timeout=10)
    except OSError as e:
        fail("address", "Cannot reach %s:%s: %s" % (host, port, e))
    try:
        sock = context.wrap_socket(raw, server_hostname=host)
    except ssl.SSLCertVerificationError as e:
        if e.verify_code in (18, 19, 20, 21):  # self-signed, unknown issuer
            fail("untrusted_certificate", "Untrusted certificate: %s" % e.verify_message,
                 certificates_pem=[presented_pem(host, port)])
        fail("tls", "Certificate check failed: %s" % e.verify_message)
    except (ssl.SSLError, OSError) as e:
        fail("tls", "TLS failed: %s" % e)
    sock.settimeout(None)
    return sock


def main():
    command = json.loads(sys.stdin.readline())
    log("command " + command.get("command", ""))
    sock = connect(command.get("config") or {})
    sock.sendall((json.dumps(command) + "\n").encode())
    stream = sock.makefile("rb")
    status = json.loads(stream.readline() or b'{"status": "error", "error_kind": "tls", "error": "Connection closed"}')
    if status.get("status") != "ok":
        fail(status.get("error_kind"), status.get("error"))
    out = sys.stdout.buffer
    while True:
        chunk = stream.read1(65536)
        if not chunk:
            break
        out.write(chunk)
        out.flush()
    log("server closed the connection")
    sys.exit(0 if status.get("complete", True) else 1)


if __name__ == "__main__":
    try:
        main()
    except (BrokenPipeError, KeyboardInterrupt):
        sys.exit(1)
