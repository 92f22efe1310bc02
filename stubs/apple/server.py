"""Stand-in for Apple's sign-in service (gsa.apple.com), its developer services
(developerservices2.apple.com, through portal.py) and an anisette source, on 127.0.0.1.

    python3 stubs/apple/server.py --accounts FILE --state DIR [--port N]

Prints "PORT <n>" first. Requests arrive as /<host>/<path> (AppleHostRedirect rewrites
https://<host>.apple.com/<path> to that). Accounts come from the accounts file; every code
issued is written to <state>/codes/<appleId lower-cased>.txt as a phone would show it.
"""
import argparse, base64, hashlib, hmac, json, os, plistlib, secrets, struct, sys, threading, time, types
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from cryptography.hazmat.primitives import padding
from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes
from cryptography.hazmat.primitives.ciphers.aead import AESGCM

sys.dont_write_bytecode = True  # keeps stubs/ free of __pycache__
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))

N = int(
    "AC6BDB41324A9A9BF166DE5E1389582FAF72B6651987EE07FC3192943DB56050"
    "A37329CBB4A099ED8193E0757767A13DD52312AB4B03310DCD7F48A9DA04FD50"
    "E8083969EDB767B0CF6095179A163AB3661A05FBD5FAAAE82918A9962F0B93B8"
    "55F97993EC975EEAA80D740ADBF4FF747359D041D5C33EA71D281E446B14773B"
    "CA97B43A23FB801676BD207A436C6481F1D2B9078717461A5B9D32E688F87748"
    "544523B524B0D57D5EA77A2775D2ECFA032CFBDBF52FB3786160279004E57AE6"
    "AF874E7303CE53299CCC041C7BC308D82A5698F3A8D0C38271AE35F8E9DBFBB6"
    "94B5C803D89F7AE435DE236D525F54759B65E372FCD68EF20FA7111F9E4AFF73", 16)
G = 2
WIDTH = 256
ITERATIONS = 1000
BAD_PASSWORD = (-22406, "Your Apple ID or password was entered incorrectly.")
BAD_CODE = (-21669, "Incorrect verification code.")
BAD_MACHINE = (-36607, "Unable to sign you in to your Apple ID. Try again later.")


def H(*parts):
    return hashlib.sha256(b"".join(parts)).digest()


def pad(n):
    return n.to_bytes(WIDTH, "big")


def num(b):
    return int.from_bytes(b, "big")


class State:
    """What the stand-in remembers: trusted machines and issued app tokens live in <state>/state.json;
    SRP exchanges and logins in progress live in memory."""

    def __init__(self, accounts_file, state_dir):
        self.accounts_file, self.dir = accounts_file, state_dir
        os.makedirs(os.path.join(state_dir, "codes"), exist_ok=True)
        self.lock = threading.Lock()
        path = os.path.join(state_dir, "state.json")
        self.saved = json.load(open(path)) if os.path.exists(path) else {}
        self.saved.setdefault("secret", secrets.token_hex(32))
        self.saved.setdefault("machine", base64.b64encode(secrets.token_bytes(60)).decode())
        self.saved.setdefault("trusted", [])
        self.saved.setdefault("tokens", {})
        self.save()
        self.exchanges = {}  # continuation -> SRP exchange
        self.logins = {}     # idms token -> login

    def save(self):
        tmp = os.path.join(self.dir, "state.json.tmp")
        with open(tmp, "w") as f:
            json.dump(self.saved, f)
        os.replace(tmp, os.path.join(self.dir, "state.json"))

    def account(self, apple_id):
        with open(self.accounts_file) as f:
            accounts = json.load(f)["accounts"]
        return next((a for a in accounts if a["appleId"].lower() == (apple_id or "").lower()), None)

    def issue_code(self, apple_id):
        code = "%06d" % secrets.randbelow(1000000)
        with open(os.path.join(self.dir, "codes", apple_id.lower() + ".txt"), "w") as f:
            f.write(code)
        return code

    # The anisette source: a machine id of its own and a one-time value that only this source can make.
    def anisette(self):
        stamp = struct.pack(">Q", int(time.time()))
        md = stamp + hmac.new(bytes.fromhex(self.saved["secret"]), self.saved["machine"].encode() + stamp, "sha256").digest()[:16]
        return {
            "X-Apple-I-MD-M": self.saved["machine"],
            "X-Apple-I-MD": base64.b64encode(md).decode(),
        }

    def machine_ok(self, cpd):
        try:
            md = base64.b64decode(cpd.get("X-Apple-I-MD", ""))
            stamp = md[:8]
            want = hmac.new(bytes.fromhex(self.saved["secret"]), cpd.get("X-Apple-I-MD-M", "").encode() + stamp, "sha256").digest()[:16]
            return (len(md) == 24 and hmac.compare_digest(md[8:], want)
                    and abs(time.time() - struct.unpack(">Q", stamp)[0]) < 600 and cpd.get("X-Mme-Device-Id"))
        except (ValueError, TypeError):
            return False

    def session_account(self, headers):
        """The account behind the developer-services session headers, or None."""
        token = self.saved["tokens"].get(headers.get("X-Apple-GS-Token") or "")
        if not token or token["adsid"] != headers.get("X-Apple-I-Identity-Id") or token["expiry"] < time.time() * 1000:
            return None
        return self.account(token["appleId"])


def derive(password, salt, iterations, variant):
    digest = hashlib.sha256(password.encode()).digest()
    folded = digest.hex().encode() if variant == "s2k_fo" else digest
    return hashlib.pbkdf2_hmac("sha256", folded, salt, iterations, 32)


def session_cbc(sk, data, encrypt):
    key = hmac.new(sk, b"extra data key:", "sha256").digest()
    iv = hmac.new(sk, b"extra data iv:", "sha256").digest()[:16]
    cipher = Cipher(algorithms.AES(key), modes.CBC(iv))
    if encrypt:
        padder = padding.PKCS7(128).padder()
        e = cipher.encryptor()
        return e.update(padder.update(data) + padder.finalize()) + e.finalize()
    d = cipher.decryptor()
    unpadder = padding.PKCS7(128).unpadder()
    return unpadder.update(d.update(data) + d.finalize()) + unpadder.finalize()


def seal_app_token(plaintext, sk):
    nonce = secrets.token_bytes(16)
    return b"XYZ" + nonce + AESGCM(sk).encrypt(nonce, plaintext, b"XYZ")


def status(ec=0, em="", **more):
    return dict({"ec": ec, "em": em, "hsc": 200 if ec == 0 else 401}, **more)


class GsaService:
    """The sign-in service: SRP (init, complete), app tokens, trusted-device and SMS codes."""

    def __init__(self, st):
        self.st = st

    def gs_service(self, body):
        request = plistlib.loads(body)["Request"]
        cpd = request.get("cpd", {})
        op = request.get("o")
        if not self.st.machine_ok(cpd):
            return {"Status": status(*BAD_MACHINE)}
        with self.st.lock:
            if op == "init":
                return self.init(request)
            if op == "complete":
                return self.complete(request, cpd)
            if op == "apptokens":
                return self.app_tokens(request)
        return {"Status": status(-20283, "Unknown operation.")}

    def init(self, r):
        account = self.st.account(r.get("u"))
        if account is None:
            return {"Status": status(-20101, "Your Apple ID or password was entered incorrectly.")}
        variant = account.get("derivation", "s2k")
        if variant not in r.get("ps", []):
            return {"Status": status(-22406, "This client does not offer the protocol this account needs.")}
        salt = secrets.token_bytes(16)
        x = num(H(salt, H(b":" + derive(account["password"], salt, ITERATIONS, variant))))
        v = pow(G, x, N)
        b = num(secrets.token_bytes(32))
        k = num(H(pad(N), pad(G)))
        big_b = (k * v + pow(G, b, N)) % N
        c = secrets.token_hex(16)
        self.st.exchanges[c] = {"u": r["u"], "A": num(r["A2k"]), "B": big_b, "b": b, "v": v, "salt": salt}
        return {"Status": status(), "s": salt, "i": ITERATIONS, "sp": variant, "c": c, "B": pad(big_b)}

    def complete(self, r, cpd):
        exchange = self.st.exchanges.pop(r.get("c"), None)
        if exchange is None or exchange["u"] != r.get("u"):
            return {"Status": status(-20101, "Sign-in session not found.")}
        a, big_b = exchange["A"], exchange["B"]
        if a % N == 0:
            return {"Status": status(*BAD_PASSWORD)}
        u = num(H(pad(a), pad(big_b)))
        key = H(pad(pow(a * pow(exchange["v"], u, N), exchange["b"], N)))
        xor = bytes(p ^ q for p, q in zip(H(pad(N)), H(pad(G))))
        m1 = H(xor, H(exchange["u"].encode()), exchange["salt"], pad(a), pad(big_b), key)
        if not hmac.compare_digest(m1, r.get("M1", b"")):
            return {"Status": status(*BAD_PASSWORD)}
        account = self.st.account(exchange["u"])
        apple_id, device = account["appleId"].lower(), cpd["X-Mme-Device-Id"]
        machine = [apple_id, device]
        method = account.get("twoFactor", "none")
        login = {"appleId": account["appleId"], "adsid": "000%017d" % num(H(apple_id.encode())[:7]),
                 "sk": secrets.token_bytes(32), "c": secrets.token_bytes(16), "device": device,
                 "verified": method == "none" or machine in self.st.saved["trusted"], "sms": {}}
        # A machine that passed a code for this account is trusted from the first sign-in that asks for it.
        if not login["verified"] and cpd.get("rememberTrust") and machine in self.st.saved.setdefault("codePassed", []):
            self.st.saved["trusted"].append(machine)
            self.st.save()
            login["verified"] = True
        idms = secrets.token_urlsafe(24)
        self.st.logins[idms] = login
        spd = plistlib.dumps({"adsid": login["adsid"], "GsIdmsToken": idms, "sk": login["sk"], "c": login["c"],
                              "acname": account["appleId"]})
        sign_in_status = status()
        if not login["verified"]:
            sign_in_status.update(hsc=409, au="trustedDeviceSecondaryAuth" if method == "device" else "secondaryAuth")
        return {"Status": sign_in_status, "M2": H(pad(a), m1, key), "spd": session_cbc(key, spd, True)}

    def app_tokens(self, r):
        login = self.st.logins.get(r.get("t"))
        if login is None or login["adsid"] != r.get("u") or login["c"] != r.get("c"):
            return {"Status": status(-20101, "Sign-in session not found.")}
        if not login["verified"]:
            return {"Status": status(-22421, "Verify your identity with a code first.")}
        apps = r.get("app", [])
        want = hmac.new(login["sk"], ("apptokens" + login["adsid"] + "".join(apps)).encode(), "sha256").digest()
        if not hmac.compare_digest(want, r.get("checksum", b"")):
            return {"Status": status(-20101, "Checksum mismatch.")}
        tokens = {}
        for app in apps:
            token, expiry = secrets.token_urlsafe(32), int(time.time() * 1000) + 3600 * 1000
            self.st.saved["tokens"][token] = {"adsid": login["adsid"], "appleId": login["appleId"], "expiry": expiry}
            tokens[app] = {"token": token, "expiry": expiry, "duration": 3600}
        self.st.save()
        return {"Status": status(), "et": seal_app_token(plistlib.dumps({"t": tokens}), login["sk"])}

    # ---- codes (under /auth, identified by X-Apple-Identity-Token: base64(adsid:idms))

    def login_for(self, headers):
        try:
            adsid, idms = base64.b64decode(headers.get("X-Apple-Identity-Token", "")).decode().split(":", 1)
        except ValueError:
            return None
        login = self.st.logins.get(idms)
        return login if login and login["adsid"] == adsid else None

    def passed(self, login):
        login["verified"] = True
        self.st.saved.setdefault("codePassed", []).append([login["appleId"].lower(), login["device"]])
        self.st.save()

    def phones(self, login):
        return [{"id": p["id"], "numberWithDialCode": p["number"], "lastTwoDigits": p["number"][-2:], "pushMode": "sms"}
                for p in self.st.account(login["appleId"]).get("phones", [])]

    def codes(self, method, path, headers, body):
        login = self.login_for(headers)
        if login is None:
            return 401, "application/json", b'{"service_errors":[{"code":"-20101","message":"Not signed in."}]}'
        with self.st.lock:
            if method == "GET" and path == "/auth/verify/trusteddevice":
                login["device_code"] = self.st.issue_code(login["appleId"])
                return 200, "text/html", b"<html>sent</html>"
            if method == "GET" and path == "/grandslam/GsService2/validate":
                ok = login.get("device_code") and headers.get("security-code") == login["device_code"]
                if ok:
                    self.passed(login)
                return 200, "text/x-xml-plist", plistlib.dumps({"Status": status() if ok else status(*BAD_CODE)})
            if method == "GET" and path == "/auth":
                phones = self.phones(login)
                sent = len(phones) == 1
                if sent:
                    login["sms"][phones[0]["id"]] = self.st.issue_code(login["appleId"])
                return 200, "application/json", json.dumps({"trustedPhoneNumbers": phones, "mode": "sms", "codeSent": sent}).encode()
            req = json.loads(body or b"{}")
            phone_id = req.get("phoneNumber", {}).get("id")
            if phone_id not in [p["id"] for p in self.phones(login)]:
                return 400, "application/json", b'{"service_errors":[{"code":"-21670","message":"Unknown phone number."}]}'
            if method == "PUT" and path == "/auth/verify/phone":
                login["sms"][phone_id] = self.st.issue_code(login["appleId"])
                return 200, "application/json", json.dumps({"trustedPhoneNumber": {"id": phone_id}}).encode()
            if method == "POST" and path == "/auth/verify/phone/securitycode":
                code = req.get("securityCode", {}).get("code")
                if code and login["sms"].get(phone_id) == code:
                    self.passed(login)
                    return 200, "application/json", b"{}"
                return 400, "application/json", json.dumps({"service_errors": [{"code": str(BAD_CODE[0]), "message": BAD_CODE[1]}]}).encode()
        return 404, "text/plain", b"not found"


def make_handler(st, gsa, ctx):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, *args):
            pass

        def reply(self, code, ctype, body):
            self.send_response(code)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def handle_any(self):
            length = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(length) if length else b""
            path = self.path.split("?", 1)[0]
            try:
                if path == "/anisette":
                    return self.reply(200, "application/json", json.dumps(st.anisette()).encode())
                if path.startswith("/certs/"):
                    return self.reply(*load_portal().handle(ctx, None, self.command, path, self.headers, body))
                if path.startswith("/developerservices2.apple.com/"):
                    account = st.session_account(self.headers)
                    if account is None:
                        return self.reply(401, "text/plain", b"Unauthorized: no valid session")
                    rest = path[len("/developerservices2.apple.com"):]
                    return self.reply(*load_portal().handle(ctx, account, self.command, rest, self.headers, body))
                if path == "/gsa.apple.com/grandslam/GsService2" and self.command == "POST":
                    answer = {"Header": {}, "Response": gsa.gs_service(body)}
                    return self.reply(200, "text/x-xml-plist", plistlib.dumps(answer))
                if path.startswith("/gsa.apple.com/"):
                    return self.reply(*gsa.codes(self.command, path[len("/gsa.apple.com"):], self.headers, body))
                self.reply(404, "text/plain", b"not found")
            except Exception as e:  # a broken request is the client's fault; say what went wrong
                self.reply(500, "text/plain", ("%s: %s" % (type(e).__name__, e)).encode())

        do_GET = do_POST = do_PUT = do_DELETE = handle_any

    return Handler


_portal = None


def load_portal():
    global _portal
    if _portal is None:
        import portal
        _portal = portal
    return _portal


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--accounts", required=True)
    p.add_argument("--state", required=True)
    p.add_argument("--port", type=int, default=0)
    args = p.parse_args()
    st = State(args.accounts, args.state)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), None)
    ctx = types.SimpleNamespace(state_dir=args.state, base_url="http://127.0.0.1:%d" % server.server_address[1])
    server.RequestHandlerClass = make_handler(st, GsaService(st), ctx)
    load_portal()._ca(ctx)  # made now, so <state>/portal/ca/root.cer can be trusted before the first install
    print("PORT %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
