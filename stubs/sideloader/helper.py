#!/usr/bin/env python3
"""Stand-in for the signing helper program that SideloaderClient runs as a child process.

Speaks one JSON object a line on stdin/stdout: requests {"id", "cmd", ...}, replies {"id", "ok", "result" |
"error": {"kind", "message"}, "email"} where email is the Apple ID signed in to after the call. Signs in against the
accounts file shared with the Apple stand-in (stubs/apple/accounts.json layout), writes each code it issues to
<state>/codes/<apple id>.txt, keeps a session per Apple ID under <state>/sessions (a kept session also means this PC
is trusted, so a later password login needs no code), and signs by putting a CMS-signed provisioning profile for the
iPhone and the account's team into the app folder. --expire-once ends the session at the first sign (once per state).

    stubs/sideloader/helper.py --accounts FILE --state DIR [--expire-once]
"""
import argparse, datetime, json, os, platform, plistlib, secrets, sys
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.hazmat.primitives.serialization import pkcs7
from cryptography.x509.oid import NameOID


class Refusal(Exception):
    def __init__(self, kind, message):
        super().__init__(message)
        self.kind = kind


class Helper:
    def __init__(self, accounts, state, expire_once):
        self.accounts, self.state, self.expire_once = accounts, state, expire_once
        self.email = None      # signed in to
        self.pending = None    # login waiting on a code: {"email", "sms", "ending", "code"}

    def account(self, apple_id):
        with open(self.accounts, encoding="utf-8") as f:
            for a in json.load(f)["accounts"]:
                if a["appleId"].lower() == apple_id.strip().lower():
                    return a
        return None

    def path(self, *parts):
        p = os.path.join(self.state, *parts)
        os.makedirs(os.path.dirname(p), exist_ok=True)
        return p

    def session_file(self, email):
        return self.path("sessions", email + ".json")

    def signed_in(self, email):
        with open(self.session_file(email), "w", encoding="utf-8") as f:
            json.dump({"email": email, "token": secrets.token_hex(16), "expired": False}, f)
        self.email, self.pending = email, None
        return {"signed_in": True, "sms": False}

    def send_code(self):
        p = self.pending
        p["code"] = "%06d" % secrets.randbelow(1000000)
        with open(self.path("codes", p["email"] + ".txt"), "w") as f:
            f.write(p["code"])
        return {"signed_in": False, "sms": p["sms"], "phone_ending": p["ending"]}

    def login(self, apple_id, password):
        self.email = self.pending = None
        a = self.account(apple_id)
        if a is None or a["password"] != password:
            raise Refusal("bad_credentials", "Your Apple ID or password was incorrect.")
        email = a["appleId"].lower()
        # A session kept for this Apple ID, even an expired one, means this PC is trusted.
        if a.get("twoFactor", "none") == "none" or os.path.exists(self.session_file(email)):
            return self.signed_in(email)
        sms = a["twoFactor"] == "sms"
        digits = [c for c in a["phones"][0]["number"] if c.isdigit()] if sms else []
        self.pending = {"email": email, "sms": sms, "ending": "".join(digits[-2:]) or None}
        return self.send_code()

    def submit_code(self, code):
        if self.pending is None:
            raise Refusal("no_login", "There is no sign-in waiting for a code.")
        if code != self.pending["code"]:
            return {"signed_in": False, "sms": self.pending["sms"], "phone_ending": self.pending["ending"],
                    "last_error": "Incorrect verification code."}
        return self.signed_in(self.pending["email"])

    def resend_code(self):
        if self.pending is None:
            raise Refusal("no_login", "There is no sign-in waiting for a code.")
        self.send_code()
        return {}

    def resume(self, apple_id):
        self.email = self.pending = None
        f = self.session_file(apple_id.strip().lower())
        if not os.path.exists(f):
            raise Refusal("no_session", "No saved session for this Apple ID.")
        with open(f, encoding="utf-8") as fh:
            s = json.load(fh)
        if s["expired"]:
            raise Refusal("session_expired", "The saved session has expired.")
        self.email = s["email"]
        return {}

    def reset(self, erase):
        self.email = self.pending = None
        if erase:
            d = os.path.join(self.state, "sessions")
            for name in os.listdir(d) if os.path.isdir(d) else []:
                os.remove(os.path.join(d, name))
        return {}

    def key_and_cert(self, file, name, issuer=None):
        """A key and certificate kept under <state>/certs; issued by `issuer` (key, cert), or self-signed."""
        kp, cp = self.path("certs", file + ".key"), self.path("certs", file + ".pem")
        if os.path.exists(cp):
            with open(kp, "rb") as k, open(cp, "rb") as c:
                return serialization.load_pem_private_key(k.read(), None), x509.load_pem_x509_certificate(c.read())
        key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        subject = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, name)])
        ikey, icert = issuer or (key, None)
        now = datetime.datetime.now(datetime.timezone.utc)
        cert = (x509.CertificateBuilder().subject_name(subject)
                .issuer_name(icert.subject if icert else subject).public_key(key.public_key())
                .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(days=1))
                .not_valid_after(now + datetime.timedelta(days=365))
                .add_extension(x509.BasicConstraints(ca=issuer is None, path_length=None), critical=True)
                .sign(ikey, hashes.SHA256()))
        with open(kp, "wb") as k, open(cp, "wb") as c:
            k.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                      serialization.NoEncryption()))
            c.write(cert.public_bytes(serialization.Encoding.PEM))
        return key, cert

    def sign(self, app_dir, udid, device_name):
        if self.email is None:
            raise Refusal("not_signed_in", "Sign in first.")
        marker = self.path("expired-once")
        if self.expire_once and not os.path.exists(marker):
            open(marker, "w").close()
            f = self.session_file(self.email)
            with open(f, encoding="utf-8") as fh:
                s = json.load(fh)
            s["expired"] = True
            with open(f, "w", encoding="utf-8") as fh:
                json.dump(s, fh)
            self.email = None
            raise Refusal("session_expired", "Your session has expired. Sign in again.")
        team = self.account(self.email)["teams"][0]
        with open(os.path.join(app_dir, "Info.plist"), "rb") as f:
            bundle = plistlib.load(f)["CFBundleIdentifier"]
        ca = self.key_and_cert("ca", "Stand-in Signing Helper CA")
        _, developer = self.key_and_cert(self.email, "Development: " + self.email, ca)
        now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0, tzinfo=None)
        profile = {
            "ExpirationDate": now + datetime.timedelta(days=7), "Name": bundle + " for " + device_name,
            "ProvisionedDevices": [udid], "TeamIdentifier": [team["id"]], "TeamName": team["name"],
            "DeveloperCertificates": [developer.public_bytes(serialization.Encoding.DER)],
            "Entitlements": {"application-identifier": team["id"] + "." + bundle,
                             "com.apple.developer.team-identifier": team["id"], "get-task-allow": True,
                             "keychain-access-groups": [team["id"] + ".*"]},
        }
        cms = (pkcs7.PKCS7SignatureBuilder().set_data(plistlib.dumps(profile, fmt=plistlib.FMT_XML))
               .add_signer(ca[1], ca[0], hashes.SHA256()).sign(serialization.Encoding.DER, []))
        with open(os.path.join(app_dir, "embedded.mobileprovision"), "wb") as f:
            f.write(cms)
        return {"app_dir": app_dir, "team_id": team["id"]}

    def environment(self):
        return {"detail": "signing helper stand-in, Python %s on %s" % (platform.python_version(), platform.system())}

    def handle(self, req):
        args = {k: v for k, v in req.items() if k not in ("id", "cmd")}
        method = getattr(self, req.get("cmd", ""), None) if req.get("cmd") in COMMANDS else None
        try:
            if method is None:
                raise Refusal("unknown_command", "Unknown command %r." % req.get("cmd"))
            reply = {"ok": True, "result": method(**args)}
        except Refusal as r:
            reply = {"ok": False, "error": {"kind": r.kind, "message": str(r)}}
        except Exception as e:  # reported, so the caller sees the reason and the helper keeps its login
            print("%s failed: %r" % (req.get("cmd"), e), file=sys.stderr, flush=True)
            reply = {"ok": False, "error": {"kind": "failed", "message": str(e)}}
        reply.update(id=req.get("id"), email=self.email)
        return reply


COMMANDS = {"login", "submit_code", "resend_code", "resume", "sign", "reset", "environment"}


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--accounts", required=True)
    ap.add_argument("--state", required=True)
    ap.add_argument("--expire-once", action="store_true")
    a = ap.parse_args()
    helper = Helper(a.accounts, a.state, a.expire_once)
    for line in sys.stdin:
        if line.strip():
            print(json.dumps(helper.handle(json.loads(line))), flush=True)


if __name__ == "__main__":
    main()
