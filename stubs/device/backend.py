#!/usr/bin/env python3
"""Stand-in for the Python device backend that PythonDaemonController runs, over the simulated iPhone
kept by phone.py in a folder.

    python3 backend.py --phone DIR                           (the daemon: one JSON object a line)
    python3 backend.py --phone DIR --save-pair-record UDID FILE

As a daemon it prints {"event": "ready", "pid": N}, then a {"event": "device", "device": {...} | null}
line whenever what the phone shows changes, and answers each {"id", "cmd", ...} line on stdin with
{"id", "ok": true, "result": ...} or {"id", "ok": false, "error": {"code", "message"}}. Commands: status,
pair, reveal_developer_mode, app_info (bundle_id), shutdown. It ends at shutdown or end of input.
"""
import argparse
import json
import os
import sys
import threading
import time
import traceback

sys.dont_write_bytecode = True  # keeps stubs/ free of __pycache__
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import phone  # noqa: E402
from phone import DeviceError  # noqa: E402

TRUST_WAIT = 120

_out = threading.Lock()


def emit(obj):
    with _out:
        sys.stdout.write(json.dumps(obj) + "\n")
        sys.stdout.flush()


def status(root, req):
    return {"running": True, "device": phone.device(phone.load(root))}


def pair(root, req):
    """Asks the phone to trust this PC, and waits for the person to tap Trust."""
    with phone.locked(root):
        state = phone.load(root)
        phone.require(state, paired=False)
        if state["paired"]:
            return {"paired": True}
        state["trust_prompt"] = True
        state["trust_prompts"] += 1
        if state["auto_trust"]:
            phone.trust(root, state)
        phone.save(root, state)
    deadline = time.time() + TRUST_WAIT
    while time.time() < deadline:
        state = phone.load(root)
        phone.require(state, paired=False)
        if state["paired"]:
            return {"paired": True}
        time.sleep(0.1)
    raise DeviceError("not_paired", "The iPhone did not trust this computer.")


def reveal_developer_mode(root, req):
    """Makes the Developer Mode switch appear in the phone's Settings."""
    with phone.locked(root):
        state = phone.load(root)
        phone.require(state)
        state["switch_shown"] = True
        phone.save(root, state)
    return {"revealed": True}


def app_info(root, req):
    base = req.get("bundle_id")
    if not isinstance(base, str) or not base:
        raise DeviceError("bad_request", "app_info needs a bundle_id")
    state = phone.load(root)
    phone.require(state)
    found = phone.find_app(state, base)
    if found is None:
        return {"installed": False}
    app = state["apps"][found]
    return {"installed": True, "bundle_id": found, "version": app["version"], "build": app["build"]}


def shutdown(root, req):
    return {}


COMMANDS = {"status": status, "pair": pair, "reveal_developer_mode": reveal_developer_mode,
            "app_info": app_info, "shutdown": shutdown}


def handle(root, req):
    rid = req.get("id")
    try:
        command = COMMANDS.get(req.get("cmd"))
        if command is None:
            raise DeviceError("bad_request", f"unknown command {req.get('cmd')!r}")
        emit({"id": rid, "ok": True, "result": command(root, req)})
    except DeviceError as e:
        emit({"id": rid, "ok": False, "error": {"code": e.code, "message": str(e)}})
    except Exception as e:  # noqa: BLE001 - every failure is answered
        traceback.print_exc()
        emit({"id": rid, "ok": False, "error": {"code": "internal_error", "message": str(e)}})
    if req.get("cmd") == "shutdown":
        os._exit(0)


def watch(root):
    """Reports the phone as it changes: plugged in, unplugged, trusted, switched."""
    last = object()
    while True:
        now = phone.device(phone.load(root))
        if now != last:
            emit({"event": "device", "device": now})
            last = now
        time.sleep(0.1)


def serve(root):
    emit({"event": "ready", "pid": os.getpid()})
    threading.Thread(target=watch, args=(root,), daemon=True).start()
    for line in sys.stdin:
        if not line.strip():
            continue
        try:
            req = json.loads(line)
        except json.JSONDecodeError as e:
            emit({"id": None, "ok": False, "error": {"code": "bad_request", "message": str(e)}})
            continue
        # Each request runs on its own, so a pair waiting for Trust holds up nothing else.
        threading.Thread(target=handle, args=(root, req), daemon=True).start()
    os._exit(0)


def save_pair_record(root, udid, target):
    """Writes this PC's lockdown record for a paired phone."""
    state = phone.load(root)
    record = os.path.join(root, "pc", state["udid"] + ".plist")
    if not phone.same_udid(state, udid) or not state["paired"] or not os.path.exists(record):
        print(f"no pair record for {udid}", file=sys.stderr)
        return 1
    with open(record, "rb") as f, open(target, "wb") as out:
        out.write(f.read())
    return 0


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--phone", required=True)
    ap.add_argument("--save-pair-record", nargs=2, metavar=("UDID", "FILE"))
    args = ap.parse_args()
    root = os.path.abspath(args.phone)
    if args.save_pair_record:
        sys.exit(save_pair_record(root, *args.save_pair_record))
    serve(root)


if __name__ == "__main__":
    main()
