#!/usr/bin/env python3
# Stand-in for the body-worn camera system's signaling server (the maker's server, not served).
# TLS on a port of this machine with a fresh self-signed certificate (openssl); one user and
# password. Each connection sends one JSON command line (as the connector stand-in relays it) and
# gets a status line, then: probe -> the EventsConnection line; events -> that line, the lines of
# the events file, then the connection stays open; activate -> nothing more; attach -> the media
# file as MKV bytes, or the frames header and the file cut into video frames.
import argparse, json, os, socket, ssl, struct, subprocess, sys, tempfile, threading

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
        if name == "SelfHostedActivate" and not (params.get("system") and params.get("serial")):
            conn.sendall(b'{"status": "error", "error_kind": "device", "error": "Unknown device"}\n')
            return
        conn.sendall(b'{"status": "ok"}\n')
        if name in ("SelfHostedProbe", "SelfHostedEvents"):
            conn.sendall(CONNECTED.encode())
        if name == "SelfHostedEvents":
            with open(args.events, "rb") as f:
                conn.sendall(f.read())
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
