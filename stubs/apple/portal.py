"""Stand-in for Apple's developer services (developerservices2.apple.com), the half of the Apple stand-in that
DeveloperPortalClient talks to once signed in. server.py imports it and calls handle() for every request under
/developerservices2.apple.com/ (after checking the session headers) and under /certs/.

Each action takes and answers an XML property list as the client sends it: the team listing from the accounts
file, devices registered per team, development certificates issued from the CSR by this stand-in's own
intermediate CA (root and intermediate kept under <state>/portal/ca, the intermediate served at
/certs/intermediate.cer and named in each certificate's Authority Information Access), a limit on current
certificates per team, App IDs, and team provisioning profiles (a CMS-signed XML plist) covering the team's
devices and certificates for one App ID. A team's changing state lives in <state>/portal/teams/<teamId>.json.
"""
import base64
import datetime
import json
import os
import plistlib
import secrets
import threading

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.hazmat.primitives.serialization import pkcs7
from cryptography.x509.oid import ExtendedKeyUsageOID, NameOID

PLIST = "text/x-xml-plist"
CERTIFICATE_LIMIT = 2  # current development certificates a team may hold
_lock = threading.Lock()
_cas = {}


def handle(ctx, account, method, path, headers, body):
    """One request; returns (status, content_type, body_bytes)."""
    path = path.split("?", 1)[0]
    with _lock:
        if path == "/certs/intermediate.cer":
            return 200, "application/pkix-cert", _ca(ctx)["intermediate"][0].public_bytes(serialization.Encoding.DER)
        if method != "POST" or account is None:
            return 404, "text/plain", b"not found"
        action = path.rsplit("/", 1)[-1]
        try:
            request = plistlib.loads(body or b"")
        except Exception:
            return 400, "text/plain", b"the request is not a property list"
        answer = _ACTIONS.get(action)
        if answer is None:
            return 404, "text/plain", b"no such action"
        team = None
        if action != "listTeams.action":
            team = next((t for t in account.get("teams", []) if t["id"] == request.get("teamId")), None)
            if team is None:
                return _reply(_error(1100, "There is no team with that ID on your account."))
        return _reply(answer(ctx, account, team, request))


def _reply(fields):
    fields.setdefault("resultCode", 0)
    return 200, PLIST, plistlib.dumps(fields, fmt=plistlib.FMT_XML)


def _error(code, text):
    return {"resultCode": code, "resultString": text, "userString": text}


def _now():
    return datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0, tzinfo=None)


# ---- Actions ---------------------------------------------------------------------------------------------

def _list_teams(ctx, account, team, request):
    program = lambda t: "Xcode Free Provisioning Program" if t.get("free") else "Apple Developer Program"
    return {"teams": [{"teamId": t["id"], "name": t["name"], "memberships": [{"name": program(t)}]}
                      for t in account.get("teams", [])]}


def _add_device(ctx, account, team, request):
    udid, name = request.get("deviceNumber", ""), request.get("name", "")
    if not udid or not name:
        return _error(35, "Please enter a device name and a device number.")
    with _team_state(ctx, team) as state:
        if any(d["deviceNumber"].lower() == udid.lower() for d in state["devices"]):
            return _error(35, f"A device with number '{udid}' already exists on this team.")
        device = {"deviceId": _id(), "deviceNumber": udid, "name": name, "status": "c"}
        state["devices"].append(device)
    return {"device": device}


def _list_devices(ctx, account, team, request):
    with _team_state(ctx, team) as state:
        return {"devices": state["devices"]}


def _list_certificates(ctx, account, team, request):
    with _team_state(ctx, team) as state:
        return {"certificates": [_certificate_entry(c) for c in state["certificates"]]}


def _submit_csr(ctx, account, team, request):
    try:
        csr = x509.load_pem_x509_csr(request.get("csrContent", "").encode())
        if not csr.is_signature_valid:
            raise ValueError("bad signature")
    except ValueError:
        return _error(3250, "The certificate signing request is not valid.")
    with _team_state(ctx, team) as state:
        now = _now()
        current = [c for c in state["certificates"] if _parse_time(c["expirationDate"]) > now]
        if len(current) >= CERTIFICATE_LIMIT:
            return _error(7460, "You already have a current iOS Development certificate or a pending certificate request.")
        ca_cert, ca_key = _ca(ctx)["intermediate"]
        serial = x509.random_serial_number()
        expires = now + datetime.timedelta(days=365)
        name = x509.Name([x509.NameAttribute(NameOID.USER_ID, _id()),
                          x509.NameAttribute(NameOID.COMMON_NAME, f"Apple Development: {account['appleId']} ({_id()})"),
                          x509.NameAttribute(NameOID.ORGANIZATIONAL_UNIT_NAME, team["id"]),
                          x509.NameAttribute(NameOID.ORGANIZATION_NAME, team["name"]),
                          x509.NameAttribute(NameOID.COUNTRY_NAME, "US")])
        cert = (x509.CertificateBuilder().subject_name(name).issuer_name(ca_cert.subject)
                .public_key(csr.public_key()).serial_number(serial)
                .not_valid_before(now - datetime.timedelta(minutes=5)).not_valid_after(expires)
                .add_extension(x509.BasicConstraints(ca=False, path_length=None), critical=True)
                .add_extension(x509.KeyUsage(True, False, False, False, False, False, False, False, False), critical=True)
                .add_extension(x509.ExtendedKeyUsage([ExtendedKeyUsageOID.CODE_SIGNING]), critical=True)
                .add_extension(x509.SubjectKeyIdentifier.from_public_key(csr.public_key()), critical=False)
                .add_extension(x509.AuthorityKeyIdentifier.from_issuer_public_key(ca_key.public_key()), critical=False)
                .add_extension(x509.AuthorityInformationAccess([x509.AccessDescription(
                    x509.oid.AuthorityInformationAccessOID.CA_ISSUERS,
                    x509.UniformResourceIdentifier(ctx.base_url.rstrip("/") + "/certs/intermediate.cer"))]), critical=False)
                .sign(ca_key, hashes.SHA256()))
        entry = {"certificateId": _id(), "serialNumber": format(serial, "X"),
                 "machineName": request.get("machineName", ""), "machineId": request.get("machineId", ""),
                 "expirationDate": expires.isoformat(),
                 "certContent": base64.b64encode(cert.public_bytes(serialization.Encoding.DER)).decode()}
        state["certificates"].append(entry)
    return {"certRequest": dict(_certificate_entry(entry), certRequestId=_id(), statusString="Approved")}


def _list_app_ids(ctx, account, team, request):
    with _team_state(ctx, team) as state:
        return {"appIds": state["appIds"]}


def _add_app_id(ctx, account, team, request):
    identifier, name = request.get("identifier", ""), request.get("name", "")
    if not identifier or not name:
        return _error(9400, "Please enter a name and an identifier for the App ID.")
    with _team_state(ctx, team) as state:
        if any(a["identifier"] == identifier for a in state["appIds"]):
            return _error(9401, f"An App ID with Identifier '{identifier}' is not available. Please enter a different string.")
        app_id = {"appIdId": _id(), "identifier": identifier, "name": name}
        state["appIds"].append(app_id)
    return {"appId": app_id}


def _download_profile(ctx, account, team, request):
    with _team_state(ctx, team) as state:
        app_id = next((a for a in state["appIds"] if a["appIdId"] == request.get("appIdId")), None)
        if app_id is None:
            return _error(8300, "There is no App ID with that identifier on this team.")
        now = _now()
        expires = now + datetime.timedelta(days=7 if team.get("free") else 365)
        content = {
            "DeveloperCertificates": [base64.b64decode(c["certContent"]) for c in state["certificates"]
                                      if _parse_time(c["expirationDate"]) > now],
            "Entitlements": {"application-identifier": f"{team['id']}.{app_id['identifier']}",
                             "com.apple.developer.team-identifier": team["id"], "get-task-allow": True,
                             "keychain-access-groups": [f"{team['id']}.*"]},
            "ExpirationDate": expires, "Name": f"iOS Team Provisioning Profile: {app_id['identifier']}",
            "ProvisionedDevices": [d["deviceNumber"] for d in state["devices"] if d["status"] != "p"],
            "TeamIdentifier": [team["id"]], "TeamName": team["name"]}
    signer_cert, signer_key = _ca(ctx)["profiles"]
    signed = (pkcs7.PKCS7SignatureBuilder().set_data(plistlib.dumps(content, fmt=plistlib.FMT_XML))
              .add_signer(signer_cert, signer_key, hashes.SHA256())
              .add_certificate(_ca(ctx)["intermediate"][0])
              .sign(serialization.Encoding.DER, [pkcs7.PKCS7Options.Binary]))
    return {"provisioningProfile": {"encodedProfile": signed}}


_ACTIONS = {"listTeams.action": _list_teams, "addDevice.action": _add_device, "listDevices.action": _list_devices,
            "listAllDevelopmentCerts.action": _list_certificates, "submitDevelopmentCSR.action": _submit_csr,
            "listAppIds.action": _list_app_ids, "addAppId.action": _add_app_id,
            "downloadTeamProvisioningProfile.action": _download_profile}


# ---- State -----------------------------------------------------------------------------------------------

def _id():
    return "".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(10))


def _parse_time(text):
    return datetime.datetime.fromisoformat(text)


def _certificate_entry(c):
    return {"certificateId": c["certificateId"], "serialNumber": c["serialNumber"], "machineName": c["machineName"],
            "machineId": c["machineId"], "expirationDate": _parse_time(c["expirationDate"]), "status": "Issued",
            "name": "iOS Development", "certContent": base64.b64decode(c["certContent"])}


class _team_state:
    """The team's devices, certificates and App IDs, read on entry and written back on exit."""

    def __init__(self, ctx, team):
        self.path = os.path.join(ctx.state_dir, "portal", "teams", team["id"] + ".json")

    def __enter__(self):
        try:
            with open(self.path) as f:
                self.state = json.load(f)
        except FileNotFoundError:
            self.state = {"devices": [], "certificates": [], "appIds": []}
        return self.state

    def __exit__(self, *error):
        if error[0] is None:
            os.makedirs(os.path.dirname(self.path), exist_ok=True)
            with open(self.path + ".tmp", "w") as f:
                json.dump(self.state, f)
            os.replace(self.path + ".tmp", self.path)


def _ca(ctx):
    """The root, the intermediate it signs (which issues developer certificates) and the profile signer, each as
    (certificate, key); made on first use and kept under <state>/portal/ca."""
    folder = os.path.join(ctx.state_dir, "portal", "ca")
    if folder in _cas:
        return _cas[folder]
    made = _cas[folder] = {}
    for name, common_name, issuer in (("root", "Elsewhere Stand-in Root CA", None),
                                      ("intermediate", "Elsewhere Stand-in Developer Relations CA", "root"),
                                      ("profiles", "Elsewhere Stand-in Provisioning Profile Signing", "intermediate")):
        cert_path, key_path = os.path.join(folder, name + ".cer"), os.path.join(folder, name + ".key")
        if os.path.exists(cert_path) and os.path.exists(key_path):
            with open(cert_path, "rb") as c, open(key_path, "rb") as k:
                made[name] = (x509.load_der_x509_certificate(c.read()), serialization.load_pem_private_key(k.read(), None))
            continue
        key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        subject = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, common_name),
                             x509.NameAttribute(NameOID.ORGANIZATION_NAME, "Elsewhere Stand-in")])
        issuer_cert, issuer_key = made[issuer] if issuer else (None, key)
        now = _now()
        cert = (x509.CertificateBuilder().subject_name(subject)
                .issuer_name(issuer_cert.subject if issuer_cert else subject)
                .public_key(key.public_key()).serial_number(x509.random_serial_number())
                .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=3650))
                .add_extension(x509.BasicConstraints(ca=name != "profiles", path_length=None), critical=True)
                .add_extension(x509.SubjectKeyIdentifier.from_public_key(key.public_key()), critical=False)
                .add_extension(x509.AuthorityKeyIdentifier.from_issuer_public_key(issuer_key.public_key()), critical=False)
                .sign(issuer_key, hashes.SHA256()))
        os.makedirs(folder, exist_ok=True)
        with open(key_path, "wb") as k:
            k.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                      serialization.NoEncryption()))
        with open(cert_path, "wb") as c:
            c.write(cert.public_bytes(serialization.Encoding.DER))
        made[name] = (cert, key)
    return made
