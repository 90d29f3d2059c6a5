#!/usr/bin/env python3
"""Stand-in for the release host named by Installer.CatalogUrl, which cannot be reached here.

python3 stubs/release_host.py SOURCE VERSION [PARTS]
SOURCE is a folder of game files (zipped with its entries under the folder's own name) or a ready .zip.
It publishes that one release in PARTS parts (default 2) with its catalog.json, and serves them over
HTTPS on 127.0.0.1:443 with a certificate for the catalog's host, trusted for Mono through cert-sync.
The line "127.0.0.1 <host>" in /etc/hosts is the setting that points the code's host at this machine.
Runs as root; stops on SIGTERM or Ctrl+C and removes its files.
"""
import functools, hashlib, http.server, json, os, re, shutil, signal, ssl, subprocess, sys, tempfile
from urllib.parse import urlsplit

source, version = sys.argv[1], sys.argv[2]
count = int(sys.argv[3]) if len(sys.argv) > 3 else 2
program = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "Program.cs"), encoding="utf-8").read()
catalog_url = urlsplit(re.search(r'CatalogUrl = "([^"]+)"', program).group(1))
host, repository = catalog_url.hostname, "/".join(catalog_url.path.split("/")[:3])

work = tempfile.mkdtemp(prefix="release-host-")
try:
    if os.path.isdir(source):
        folder = os.path.abspath(source)
        package = shutil.make_archive(os.path.join(work, "package"), "zip", os.path.dirname(folder), os.path.basename(folder))
    else:
        package = source
    data = open(package, "rb").read()
    downloads = repository + "/releases/download/" + version + "/"
    os.makedirs(os.path.join(work, "site", downloads.strip("/")))
    step, parts = -(-len(data) // count), []
    for index in range(count):
        piece = data[index * step:(index + 1) * step]
        path = downloads + "package.zip.%03d" % (index + 1)
        with open(os.path.join(work, "site", path.lstrip("/")), "wb") as output:
            output.write(piece)
        parts.append({"url": "https://" + host + path, "size": len(piece)})
    catalog = {"schema": 1, "game": {"version": version, "size": len(data), "sha256": hashlib.sha256(data).hexdigest(), "parts": parts}}
    os.makedirs(os.path.join(work, "site", os.path.dirname(catalog_url.path).lstrip("/")), exist_ok=True)
    with open(os.path.join(work, "site", catalog_url.path.lstrip("/")), "w") as output:
        json.dump(catalog, output)

    # The file handler drops query strings itself, so the catalog's "?installer=..." is ignored.
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=os.path.join(work, "site"))
    # The port is taken before the certificate is trusted, so a start that fails here adds nothing.
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
    key, cert = os.path.join(work, "key.pem"), os.path.join(work, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", key, "-out", cert,
                    "-subj", "/O=" + os.path.basename(work) + "/CN=" + host, "-addext", "subjectAltName=DNS:" + host], check=True, capture_output=True)
    # Mono looks a certificate's issuer up by name, so each run's subject is unique (O=), and the
    # certificate leaves the user's store again when the stand-in stops.
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
    try:
        with open("/etc/hosts", "r+") as hosts:
            if not any(line.split()[:2] == ["127.0.0.1", host] for line in hosts):
                hosts.write("\n127.0.0.1 " + host + "\n")
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
        signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
        print("serving %s in %d parts at https://%s%s" % (version, count, host, catalog_url.path), flush=True)
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        listing = subprocess.run(["certmgr", "-list", "-c", "Trust"], capture_output=True, text=True).stdout
        unique = re.search(re.escape(os.path.basename(work)) + r"[\s\S]*?Unique Hash:\s*(\w+)", listing).group(1)
        subprocess.run(["certmgr", "-del", "-c", "Trust", unique], capture_output=True)
finally:
    shutil.rmtree(work)
