#!/usr/bin/env python3
"""Stand-in for the device tools PhoneInstaller runs, over the simulated iPhone kept by phone.py.

    python3 tools.py --phone DIR [--udid U] application_listing
    python3 tools.py --phone DIR [--udid U] afc --documents|--container BUNDLE list PATH
    python3 tools.py --phone DIR [--udid U] afc --documents|--container BUNDLE upload LOCAL REMOTE
    python3 tools.py --phone DIR [--udid U] remotepairing_lockdown pair HOSTNAME FILE
    python3 tools.py --phone DIR [--udid U] remotepairing_lockdown verify FILE HOSTNAME
    python3 tools.py --phone DIR [--udid U] ideviceinstaller upgrade IPA

`phone.py DIR init` writes DIR/idevice-tools, which runs this with --phone DIR already given.
Failures go to stderr with a non-zero exit; a missing phone says "No devices connected".
"""
import os
import plistlib
import secrets
import shutil
import sys
import uuid
import zipfile

from cryptography.exceptions import InvalidSignature
from cryptography.hazmat.primitives import serialization
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey, Ed25519PublicKey

sys.dont_write_bytecode = True  # keeps stubs/ free of __pycache__
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import phone  # noqa: E402
from phone import DeviceError  # noqa: E402

RAW = serialization.Encoding.Raw


def fail(message):
    print("ERROR: " + message, file=sys.stderr)
    sys.exit(1)


def application_listing(root, state, args):
    print(f"Found {len(state['apps'])} applications:")
    for bundle_id, app in sorted(state["apps"].items()):
        print(f"{bundle_id}  {app['name']}  {app['version'] or '?'}")


def container(root, state, bundle_id, route, path):
    """The local folder behind a path in the app's container, as house_arrest would vend it."""
    if bundle_id not in state["apps"]:
        fail(f"InstallationLookupFailed: {bundle_id} is not installed")
    if route == "--documents" and not state["apps"][bundle_id]["file_sharing"]:
        fail(f"InstallationLookupFailed: {bundle_id} does not share its Documents")
    parts = [p for p in path.replace("\\", "/").split("/") if p]
    if ".." in parts:
        fail(f"{path}: Permission denied")
    return os.path.join(phone.app_dir(root, bundle_id), "container", *parts)


def afc(root, state, args):
    route, bundle_id, action = args[0], args[1], args[2]
    local = container(root, state, bundle_id, route, args[3] if action == "list" else args[4])
    if action == "list":
        if not os.path.isdir(local):
            fail(f"{args[3]}: No such file or directory")
        for name in sorted(os.listdir(local)):
            print(f'"{args[3].rstrip("/")}/{name}"')
    elif action == "upload":
        os.makedirs(os.path.dirname(local), exist_ok=True)
        shutil.copyfile(args[3], local)
        print(f"Uploaded {args[3]} to {args[4]}")
    else:
        fail(f"afc: unknown action {action}")


def remotepairing_lockdown(root, state, args):
    if args[0] == "pair":
        hostname, target = args[1], args[2]
        if not state["developer_mode"]:
            fail("Remote pairing refused: Developer Mode is disabled")
        key = Ed25519PrivateKey.generate()
        identifier = str(uuid.uuid4()).upper()
        public = key.public_key().public_bytes(RAW, serialization.PublicFormat.Raw)
        with open(target, "wb") as f:
            plistlib.dump({"identifier": identifier, "public_key": public,
                           "private_key": key.private_bytes(RAW, serialization.PrivateFormat.Raw,
                                                            serialization.NoEncryption())}, f)
        state["rp_pairings"][identifier] = {"hostname": hostname, "public_key": public.hex()}
        phone.save(root, state)
        print(f"Successfully paired with {state['name']} as {hostname}")
    elif args[0] == "verify":
        try:
            with open(args[1], "rb") as f:
                pairing = plistlib.load(f)
            known = state["rp_pairings"].get(pairing["identifier"])
            # The phone challenges the host to sign with the key it was given at pairing.
            challenge = secrets.token_bytes(32)
            signature = Ed25519PrivateKey.from_private_bytes(pairing["private_key"]).sign(challenge)
            if known is None:
                raise InvalidSignature
            Ed25519PublicKey.from_public_bytes(bytes.fromhex(known["public_key"])).verify(signature, challenge)
        except (OSError, KeyError, ValueError, TypeError, plistlib.InvalidFileException, InvalidSignature):
            fail("The iPhone rejected this pairing: unknown identifier or wrong key")
        print(f"The iPhone recognizes this pairing ({known['hostname']})")
    else:
        fail(f"remotepairing_lockdown: unknown action {args[0]}")


def ideviceinstaller(root, state, args):
    if args[0] != "upgrade":
        fail(f"ideviceinstaller: unknown action {args[0]}")
    ipa = args[1]
    try:
        with zipfile.ZipFile(ipa) as z:
            entry = next(n for n in z.namelist()
                         if n.count("/") == 2 and n.startswith("Payload/") and n.endswith(".app/Info.plist"))
            info = plistlib.loads(z.read(entry))
        bundle_id = info["CFBundleIdentifier"]
    except (OSError, zipfile.BadZipFile, StopIteration, KeyError, plistlib.InvalidFileException):
        fail("Install failed: PackageInspectionFailed: not an app package")
    print(f"Copying '{ipa}' to device... DONE.")
    print(f"Installing '{bundle_id}'")
    if not state["developer_mode"]:
        fail("Install failed. Got error \"DeveloperModeDisabled\": Developer Mode is disabled on this iPhone.")
    app = phone.app_dir(root, bundle_id)
    # Replacing an app keeps its data, as an upgrade does.
    os.makedirs(os.path.join(app, "container", "Documents"), exist_ok=True)
    shutil.copyfile(ipa, os.path.join(app, "app.ipa"))
    state["apps"][bundle_id] = {
        "name": info.get("CFBundleDisplayName") or info.get("CFBundleName") or entry.split("/")[1][:-4],
        "version": info.get("CFBundleShortVersionString"), "build": info.get("CFBundleVersion"),
        "file_sharing": info.get("UIFileSharingEnabled") is True,
    }
    phone.save(root, state)
    print("Install: Complete")


TOOLS = {"application_listing": application_listing, "afc": afc,
         "remotepairing_lockdown": remotepairing_lockdown, "ideviceinstaller": ideviceinstaller}


def main(argv):
    root, udid = None, None
    while argv and argv[0] in ("--phone", "--udid"):
        if argv[0] == "--phone":
            root = os.path.abspath(argv[1])
        else:
            udid = argv[1]
        argv = argv[2:]
    if root is None or not argv or argv[0] not in TOOLS:
        fail("usage: tools.py --phone DIR [--udid U] " + "|".join(TOOLS) + " ...")
    with phone.locked(root):
        state = phone.load(root)
        try:
            phone.require(state, udid)
        except DeviceError as e:
            if e.code == "no_device":
                print("No devices connected", file=sys.stderr)
                sys.exit(1)
            fail(str(e))
        TOOLS[argv[0]](root, state, argv[1:])


if __name__ == "__main__":
    main(sys.argv[1:])
