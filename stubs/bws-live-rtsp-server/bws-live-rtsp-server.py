#!/usr/bin/env python3
# Stand-in for the maker's RTSP server process that RtspServer starts (a media server, not
# rebuilt). Checks the arguments RtspServer passes, prints its debug lines and runs until stopped;
# it serves no RTSP.
import argparse, os, signal, sys, time

parser = argparse.ArgumentParser()
parser.add_argument("--address", required=True)
parser.add_argument("--connector-path", required=True)
parser.add_argument("--username", required=True)
parser.add_argument("--password", required=True)
parser.add_argument("--verbose", action="store_true")
parser.add_argument("--tls-verify")
parser.add_argument("--insecure-tls-ignore-name", action="store_true")
args = parser.parse_args()

if not os.path.isfile(args.connector_path):
    sys.exit("connector not found: " + args.connector_path)
if args.tls_verify and not os.path.isfile(args.tls_verify):
    sys.exit("certificate file not found: " + args.tls_verify)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
print("rtsp-server: started for %s as %s, connector %s, tls %s%s" % (
    args.address, args.username, args.connector_path, args.tls_verify or "system store",
    ", name not checked" if args.insecure_tls_ignore_name else ""), flush=True)
while True:
    if args.verbose:
        print("rtsp-server: running", flush=True)
    time.sleep(5)
