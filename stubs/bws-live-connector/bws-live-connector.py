#!/usr/bin/env python3
"""Stand-in placeholder for the bws-live-connector process (not served; not rebuilt).
Not written yet: it reports a permanent failure (exit 2)."""
import sys
print("stand-in not written yet", file=sys.stderr)
sys.exit(2)
