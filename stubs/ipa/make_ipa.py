"""Stands in for the bundled phone app (the .ipa shipped beside the program, built elsewhere for the iPhone).

Writes OUT.ipa: Payload/Elsewhere.app with an Info.plist (bundle id com.elsewhere.ios.beta, a version, a build and the
executable's name), a resource file, and an executable that is a thin 64-bit arm64 Mach-O whose LC_CODE_SIGNATURE
points at an empty signature at the end of __LINKEDIT, ready to be signed. Prints OUT when it is written.

    python3 stubs/ipa/make_ipa.py OUT.ipa
"""
import argparse
import plistlib
import struct
import zipfile

PAGE = 0x4000
TEXT_VM = 0x100000000


def segment(name, vmaddr, vmsize, fileoff, filesize, prot, sections=b"", nsects=0):
    size = 72 + len(sections)
    return struct.pack("<II16sQQQQiiII", 0x19, size, name.encode(), vmaddr, vmsize, fileoff, filesize,
                       prot, prot, nsects, 0) + sections


def macho():
    code = struct.pack("<II", 0x52800000, 0xD65F03C0)  # mov w0, #0 ; ret
    code_off = 0x1000
    text_sect = struct.pack("<16s16sQQIIIIIIII", b"__text", b"__TEXT", TEXT_VM + code_off, len(code), code_off,
                            2, 0, 0, 0x80000400, 0, 0, 0)
    linkedit_data = b"_main\0" + bytes(0x130 - 6)  # a stand-in string table, so the code limit is not page-aligned
    empty_sig = struct.pack(">III", 0xFADE0CC0, 12, 0) + bytes(4)
    sig_off = PAGE + len(linkedit_data)
    cmds = [
        segment("__PAGEZERO", 0, TEXT_VM, 0, 0, 0),
        segment("__TEXT", TEXT_VM, PAGE, 0, PAGE, 5, text_sect, 1),
        segment("__LINKEDIT", TEXT_VM + PAGE, PAGE, PAGE, len(linkedit_data) + len(empty_sig), 1),
        struct.pack("<IIQQ", 0x80000028, 24, code_off, 0),  # LC_MAIN
        struct.pack("<IIII", 0x1D, 16, sig_off, len(empty_sig)),  # LC_CODE_SIGNATURE
    ]
    body = b"".join(cmds)
    header = struct.pack("<IiiIIIII", 0xFEEDFACF, 0x0100000C, 0, 2, len(cmds), len(body), 0x00200085, 0)
    out = bytearray(PAGE)
    out[:len(header) + len(body)] = header + body
    out[code_off:code_off + len(code)] = code
    return bytes(out) + linkedit_data + empty_sig


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("out")
    a = ap.parse_args()
    info = {
        "CFBundleIdentifier": "com.elsewhere.ios.beta", "CFBundleExecutable": "Elsewhere", "CFBundleName": "Elsewhere",
        "CFBundleDisplayName": "Elsewhere", "CFBundlePackageType": "APPL", "CFBundleShortVersionString": "1.0",
        "CFBundleVersion": "1", "MinimumOSVersion": "15.0", "CFBundleSupportedPlatforms": ["iPhoneOS"],
    }
    app = "Payload/Elsewhere.app/"
    with zipfile.ZipFile(a.out, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr(app + "Info.plist", plistlib.dumps(info))
        z.writestr(app + "PkgInfo", b"APPL????")
        z.writestr(app + "Base.lproj/InfoPlist.strings", '"CFBundleDisplayName" = "Elsewhere";\n'.encode("utf-16"))
        exe = zipfile.ZipInfo(app + "Elsewhere")
        exe.external_attr = 0o100755 << 16
        exe.compress_type = zipfile.ZIP_DEFLATED
        z.writestr(exe, macho())
    print(a.out, flush=True)


if __name__ == "__main__":
    main()
