#!/usr/bin/env python3
"""Stand-in for an iPhone on a USB cable: one simulated phone whose state lives in a folder.

It is shared by backend.py (the device backend) and tools.py (the device tools), and it is the
command line with which a test or a person acts on the phone:

    python3 phone.py DIR init [--udid U] [--name N] [--ios V] [--paired] [--developer-mode]
                              [--wait-for-trust] [--disconnected]
    python3 phone.py DIR set connected=false|true name=... ios=...   (unplug, plug in, rename, update)
    python3 phone.py DIR trust                   (tap Trust on a waiting "Trust This Computer?" prompt)
    python3 phone.py DIR developer-mode on|off   (flip the switch in Settings; only once it is shown)

DIR holds phone.json (the phone's state), device_key.pem (its own key), apps/<bundle id>/ (app.ipa and
container/Documents/ for each installed app) and pc/<udid>.plist (this PC's lockdown pair record).
init also writes DIR/idevice-tools, a launcher for tools.py bound to this phone.
"""
import contextlib
import datetime
import json
import os
import plistlib
import secrets
import shlex
import sys
import time
import uuid

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.x509.oid import NameOID

HERE = os.path.dirname(os.path.abspath(__file__))


class DeviceError(Exception):
    """A refusal with the backend's wire code."""

    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


@contextlib.contextmanager
def locked(root):
    """One writer at a time across the backend, the tools and the command line."""
    lock = os.path.join(root, ".lock")
    deadline = time.time() + 30
    while True:
        try:
            os.mkdir(lock)
            break
        except FileExistsError:
            # A lock left by a killed process is taken over after a while.
            with contextlib.suppress(OSError):
                if time.time() - os.path.getmtime(lock) > 10:
                    os.rmdir(lock)
            if time.time() > deadline:
                raise
            time.sleep(0.02)
    try:
        yield
    finally:
        os.rmdir(lock)


def load(root):
    for _ in range(50):
        try:
            with open(os.path.join(root, "phone.json"), encoding="utf-8") as f:
                return json.load(f)
        except (PermissionError, json.JSONDecodeError):
            time.sleep(0.02)  # caught mid-replace
    raise DeviceError("internal_error", "phone.json cannot be read")


def save(root, state):
    tmp = os.path.join(root, f"phone.json.{os.getpid()}.tmp")
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(state, f, indent=1)
    os.replace(tmp, os.path.join(root, "phone.json"))


def same_udid(state, udid):
    return not udid or udid.lower() == state["udid"].lower()


def require(state, udid=None, paired=True):
    """The phone must be on the cable (and trust this PC), or the call fails as the backend says."""
    if not state["connected"] or not same_udid(state, udid):
        raise DeviceError("no_device", "No devices connected")
    if paired and not state["paired"]:
        raise DeviceError("not_paired", "This computer is not paired with the iPhone: tap Trust on it.")


def device(state):
    """The backend's device object, or None when no phone is plugged in."""
    if not state["connected"]:
        return None
    info = {"udid": state["udid"], "name": state["name"], "paired": state["paired"]}
    # An untrusting phone tells nothing more about itself.
    if state["paired"]:
        info["product_version"] = state["ios"]
        info["developer_mode"] = state["developer_mode"]
    return info


def app_dir(root, bundle_id):
    return os.path.join(root, "apps", bundle_id)


def find_app(state, base_id):
    """The app by its exact bundle id, else a variant that extends it with a further dotted part."""
    if base_id in state["apps"]:
        return base_id
    return next((b for b in state["apps"] if b.startswith(base_id + ".") and len(b) > len(base_id) + 1), None)


def _name(cn):
    return x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, cn)])


def _cert(subject_key, cn, issuer_key, issuer_cn, ca):
    now = datetime.datetime.now(datetime.timezone.utc)
    return (x509.CertificateBuilder().subject_name(_name(cn)).issuer_name(_name(issuer_cn))
            .public_key(subject_key.public_key()).serial_number(x509.random_serial_number())
            .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=3650))
            .add_extension(x509.BasicConstraints(ca=ca, path_length=None), critical=True)
            .sign(issuer_key, hashes.SHA256()).public_bytes(serialization.Encoding.PEM))


def _pem(key):
    return key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.TraditionalOpenSSL,
                             serialization.NoEncryption())


def trust(root, state):
    """Trust tapped: this PC and the phone exchange certificates, and each keeps its half of the record."""
    device_key = serialization.load_pem_private_key(
        open(os.path.join(root, "device_key.pem"), "rb").read(), None)
    root_key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    host_key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    host_id = str(uuid.uuid4()).upper()
    record = {
        "DeviceCertificate": _cert(device_key, "Device", root_key, "Root", False),
        "HostCertificate": _cert(host_key, "Host", root_key, "Root", False),
        "HostPrivateKey": _pem(host_key),
        "RootCertificate": _cert(root_key, "Root", root_key, "Root", True),
        "RootPrivateKey": _pem(root_key),
        "HostID": host_id,
        "SystemBUID": state["system_buid"],
        "EscrowBag": secrets.token_bytes(32),
        "WiFiMACAddress": state["wifi_mac"],
        "UDID": state["udid"],
    }
    os.makedirs(os.path.join(root, "pc"), exist_ok=True)
    with open(os.path.join(root, "pc", state["udid"] + ".plist"), "wb") as f:
        plistlib.dump(record, f)
    state["trusted_hosts"].append(host_id)
    state["paired"] = True
    state["trust_prompt"] = False


def init(root, args):
    os.makedirs(root, exist_ok=True)
    opts = {"--udid": "00008110-" + secrets.token_hex(8).upper(), "--name": "iPhone", "--ios": "17.5"}
    flags = set()
    it = iter(args)
    for a in it:
        if a in opts:
            opts[a] = next(it)
        else:
            flags.add(a)
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    with open(os.path.join(root, "device_key.pem"), "wb") as f:
        f.write(_pem(key))
    state = {
        "udid": opts["--udid"], "name": opts["--name"], "ios": opts["--ios"],
        "connected": "--disconnected" not in flags, "paired": False,
        "developer_mode": "--developer-mode" in flags, "switch_shown": "--developer-mode" in flags,
        "auto_trust": "--wait-for-trust" not in flags, "trust_prompt": False, "trust_prompts": 0,
        "system_buid": str(uuid.uuid4()).upper(),
        "wifi_mac": ":".join(secrets.token_hex(1) for _ in range(6)),
        "trusted_hosts": [], "rp_pairings": {}, "apps": {},
    }
    if "--paired" in flags:
        trust(root, state)
    save(root, state)
    write_launcher(root)


def write_launcher(root):
    """DIR/idevice-tools: one program to run as the device tools, as the installer expects."""
    tools = os.path.join(HERE, "tools.py")
    if os.name == "nt":
        path, text = os.path.join(root, "idevice-tools.cmd"), f'@"{sys.executable}" "{tools}" --phone "{root}" %*\r\n'
    else:
        path = os.path.join(root, "idevice-tools")
        text = "#!/bin/sh\nexec {} {} --phone {} \"$@\"\n".format(
            shlex.quote(sys.executable), shlex.quote(tools), shlex.quote(root))
    with open(path, "w", encoding="utf-8") as f:
        f.write(text)
    os.chmod(path, 0o755)


def main(argv):
    root, command, rest = os.path.abspath(argv[0]), argv[1], argv[2:]
    if command == "init":
        return init(root, rest)
    with locked(root):
        state = load(root)
        if command == "set":
            for pair in rest:
                key, _, value = pair.partition("=")
                if key not in ("connected", "name", "ios"):
                    raise SystemExit(f"set: {key} cannot be set")
                state[key] = value == "true" if key == "connected" else value
        elif command == "trust":
            if not state["trust_prompt"]:
                raise SystemExit("trust: the iPhone is not asking to trust a computer")
            trust(root, state)
        elif command == "developer-mode":
            if not state["switch_shown"]:
                raise SystemExit("developer-mode: the switch is not shown in Settings yet")
            state["developer_mode"] = rest == ["on"]
        else:
            raise SystemExit(f"unknown command {command}")
        save(root, state)


if __name__ == "__main__":
    main(sys.argv[1:])
