#!/usr/bin/env python3
# Stand-in for the body-worn camera system's signaling server (the maker's server, not served).
# TLS on a port of this machine with a fresh self-signed certificate (openssl); one user and
# password. Each connection sends one JSON command line (as the connector stand-in relays it) and
# gets a status line, then: probe -> the EventsConnection line; events -> that line, the lines of
# the events file (with --interval seconds between them), then the connection stays open;
# activate -> nothing more; attach -> the media file as MKV bytes, or the frames header and the file
# cut into video frames. Activate and attach know a device only when a line of the events file
# names it (system_id, serial).
import argparse, json, os, socket, ssl, struct, subprocess, sys, tempfile, threading, time

CONNECTED = json.dumps({"kind": "EventsConnection", "data": {}}) + "\n"


def log(text):
    print(text, flush=True)


def frames(media):
    header = json.dumps({"sources": [{"media": "video", "encoding": "h264"}]}).encode()
    out = struct.pack(">I", len(header)) + header
    for i in range(0, len(media), 4096):
        payload = media[i:i + 4096]
        out += struct.pack(">BQI", 0, (i // 4096) * 40_000_000, len(payload)) + payload
    return out


def known_device(events, params):
    with open(events, "rb") as f:
        named = [(json.loads(line).get("data") or {}) for line in f if line.strip()]
    return any((d.get("system_id"), d.get("serial")) == (params.get("system"), params.get("serial")) for d in named)


def serve(conn, args):
    with conn:
        stream = conn.makefile("rb")
        command = json.loads(stream.readline())
        name = command.get("command")
        auth = (command.get("config") or {}).get("auth") or {}
        params = command.get("params") or {}
        log("%s from %s" % (name, auth.get("username")))
        if auth.get("username") != args.user or auth.get("password") != args.password:
            conn.sendall(b'{"status": "error", "error_kind": "authentication", "error": "Bad user name or password"}\n')
            return
        if name in ("SelfHostedActivate", "SelfHostedAttach") and not known_device(args.events, params):
            conn.sendall(b'{"status": "error", "error_kind": "device", "error": "Unknown device"}\n')
            return
        conn.sendall(b'{"status": "ok"}\n')
        if name in ("SelfHostedProbe", "SelfHostedEvents"):
            conn.sendall(CONNECTED.encode())
        if name == "SelfHostedEvents":
            with open(args.events, "rb") as f:
                for i, line in enumerate(f):
                    if i:
                        time.sleep(args.interval)
                    conn.sendall(line)
            stream.read()  # stays open until the client goes
        elif name == "SelfHostedAttach":
            with open(args.media, "rb") as f:
                media = f.read()
            conn.sendall(media if params.get("format") == "mkv" else frames(media))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--host-name", default="localhost", help="name in the certificate")
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--events", required=True, help="file of event lines (JSON)")
    parser.add_argument("--media", required=True, help="file streamed on attach")
    parser.add_argument("--interval", type=float, default=0, help="seconds between event lines")
    args = parser.parse_args()

    folder = tempfile.mkdtemp(prefix="bws-signaling-")
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", key,
                    "-out", cert, "-subj", "/CN=" + args.host_name, "-addext", "subjectAltName=DNS:" + args.host_name],
                   check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    listener = socket.create_server(("127.0.0.1", args.port))
    log("listening on https://127.0.0.1:%d, certificate %s" % (listener.getsockname()[1], cert))
    while True:
        raw, _ = listener.accept()
        try:
            conn = context.wrap_socket(raw, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log("TLS handshake failed: %s" % e)
            continue
        threading.Thread(target=lambda: serve_safe(conn, args), daemon=True).start()


def serve_safe(conn, args):
    try:
        serve(conn, args)
    except (OSError, ValueError) as e:
        log("connection ended: %s" % e)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        sys.exit(0)
