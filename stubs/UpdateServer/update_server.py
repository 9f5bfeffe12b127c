#!/usr/bin/env python3
"""Stand-in for the update server (the maker's can't be had): builds a signed update the way
GarneBex.ActiveClient reads it and serves it over loopback HTTP.

  python3 update_server.py --version 0.6.0.0 --files <folder of the new version> [--port 8765]

Writes into ./www: package.zip (the folder's files under "files/"), updaterinfo.xml listing it
(from "*" to --version, with the package's signature) and updaterinfo.tru, the zip of
updaterinfo.xml and updaterinfo.xml.sig. Signatures are RSA-PSS over SHA-256 with
update-private.pem, whose public half is 002_JalteNix/src/GarneBex/garnebex-public.key.
For a try, point the client's update_url at http://127.0.0.1:<port>/updaterinfo.tru.
Needs the Python package "cryptography".
"""
import argparse, base64, functools, http.server, io, os, zipfile
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding

HERE = os.path.dirname(os.path.abspath(__file__))


def sign(data):
    with open(os.path.join(HERE, "update-private.pem"), "rb") as f:
        key = serialization.load_pem_private_key(f.read(), password=None)
    return key.sign(data, padding.PSS(mgf=padding.MGF1(hashes.SHA256()), salt_length=32), hashes.SHA256())


def zip_bytes(entries):
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in entries:
            z.writestr(name, data)
    return out.getvalue()


def build(version, files, url_base, www):
    entries = []
    for root, _, names in os.walk(files):
        for name in names:
            path = os.path.join(root, name)
            with open(path, "rb") as f:
                entries.append(("files/" + os.path.relpath(path, files).replace(os.sep, "/"), f.read()))
    package = zip_bytes(entries)
    xml = ('<?xml version="1.0" encoding="utf-8"?>\n<garneBexInfo>\n  <versionChanges>\n    <item>\n'
           '      <fromVersion>*</fromVersion>\n      <toVersion>%s</toVersion>\n      <url>%s/package.zip</url>\n'
           '      <signature>%s</signature>\n    </item>\n  </versionChanges>\n</garneBexInfo>\n'
           % (version, url_base, base64.b64encode(sign(package)).decode())).encode()
    os.makedirs(www, exist_ok=True)
    for name, data in (("package.zip", package), ("updaterinfo.xml", xml),
                       ("updaterinfo.tru", zip_bytes([("updaterinfo.xml", xml), ("updaterinfo.xml.sig", sign(xml))]))):
        with open(os.path.join(www, name), "wb") as f:
            f.write(data)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--version", required=True)
    parser.add_argument("--files", required=True)
    parser.add_argument("--port", type=int, default=8765)
    args = parser.parse_args()
    www = os.path.join(os.getcwd(), "www")
    build(args.version, args.files, "http://127.0.0.1:%d" % args.port, www)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=www)
    print("serving http://127.0.0.1:%d/updaterinfo.tru" % args.port)
    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()


if __name__ == "__main__":
    main()
