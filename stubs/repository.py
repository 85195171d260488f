#!/usr/bin/env python3
"""Stand-in for Google's Android repository (https://dl.google.com/android/repository/...), which
these machines can't reach. It builds a folder from the Android-mode stand-ins (build/stubs): the
package lists repository2-1.xml and sys-img/google_apis/sys-img2-1.xml, and one zip a package, with
sizes and SHA-1 checksums computed from the files. `setup` points dl.google.com at this machine
(/etc/hosts) and trusts a stand-in CA whose certificate for dl.google.com the server uses; `serve`
serves the folder over HTTPS on 127.0.0.1:443."""
import hashlib, http.server, os, shutil, ssl, subprocess, sys, zipfile

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BUILD = os.path.join(ROOT, "build")
SITE = os.path.join(BUILD, "repository")
REPO = os.path.join(SITE, "android", "repository")
CA = os.path.join(BUILD, "repository-ca")
LICENSE = ("Stand-in Android SDK license (NORDADEX test repository). These packages are stand-ins built "
           "from this project's own sources; accepting this text is what installing them requires.")


def package(path, name, url, files):
    """Zips files (name in the zip -> file) and returns the remotePackage element for the zip."""
    zip_path = os.path.join(REPO, "sys-img/google_apis/" + url if ";" in path else url)
    os.makedirs(os.path.dirname(zip_path), exist_ok=True)
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as z:
        for arcname, source in files.items():
            z.write(source, arcname) if isinstance(source, str) else z.writestr(arcname, source)
    data = open(zip_path, "rb").read()
    return f"""  <remotePackage path="{path}">
    <revision><major>1</major></revision>
    <display-name>{name}</display-name>
    <uses-license ref="android-sdk-license"/>
    <channelRef ref="channel-0"/>
    <archives><archive><complete><size>{len(data)}</size><checksum type="sha1">{hashlib.sha1(data).hexdigest()}</checksum><url>{url}</url></complete><host-os>windows</host-os></archive></archives>
  </remotePackage>
"""


def listing(tag, packages):
    return (f'<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n<sdk:{tag} xmlns:sdk="http://schemas.android.com/sdk/android/repo/{tag}/01">\n'
            f'  <license id="android-sdk-license" type="text">{LICENSE}</license>\n  <channel id="channel-0">stable</channel>\n{packages}</sdk:{tag}>\n')


def build():
    shutil.rmtree(SITE, ignore_errors=True)
    stubs = os.path.join(BUILD, "stubs")
    tools = package("platform-tools", "Android SDK Platform-Tools (stand-in)", "platform-tools-standin-windows.zip",
                    {"platform-tools/adb.exe": os.path.join(stubs, "adb.exe"), "platform-tools/scrcpy.exe": os.path.join(stubs, "scrcpy.exe")})
    emulator = package("emulator", "Android Emulator (stand-in)", "emulator-standin-windows.zip",
                       {"emulator/emulator.exe": os.path.join(stubs, "emulator.exe")})
    image = package("system-images;android-30;google_apis;x86_64", "Google APIs Intel x86_64 System Image (stand-in)", "x86_64-30-standin.zip",
                    {"x86_64/system.img": os.urandom(3 << 20)})
    open(os.path.join(REPO, "repository2-1.xml"), "w").write(listing("sdk-repository", tools + emulator))
    open(os.path.join(REPO, "sys-img", "google_apis", "sys-img2-1.xml"), "w").write(listing("sdk-sys-img", image))


def setup():
    os.makedirs(CA, exist_ok=True)
    ca, key, crt = (os.path.join(CA, n) for n in ("ca.crt", "server.key", "server.crt"))
    if not os.path.exists(crt):
        run = lambda *a: subprocess.run(a, check=True, capture_output=True)
        run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=NORDADEX stand-in CA",
            "-keyout", os.path.join(CA, "ca.key"), "-out", ca)
        run("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=dl.google.com", "-keyout", key, "-out", os.path.join(CA, "server.csr"))
        open(os.path.join(CA, "san.ext"), "w").write("subjectAltName=DNS:dl.google.com\n")
        run("openssl", "x509", "-req", "-days", "825", "-in", os.path.join(CA, "server.csr"), "-CA", ca, "-CAkey", os.path.join(CA, "ca.key"),
            "-CAcreateserial", "-extfile", os.path.join(CA, "san.ext"), "-out", crt)
    trusted = "/usr/local/share/ca-certificates/nordadex-standin-ca.crt"
    if not os.path.exists(trusted) or open(trusted, "rb").read() != open(ca, "rb").read():
        shutil.copy(ca, trusted)
        subprocess.run(["update-ca-certificates"], check=True, capture_output=True)
        # Mono's own store: its update hook misses a certificate replaced under the same name.
        subprocess.run(["cert-sync", "--quiet", "/etc/ssl/certs/ca-certificates.crt"], check=True, capture_output=True)
    hosts = open("/etc/hosts").read()
    if "127.0.0.1 dl.google.com" not in hosts:
        open("/etc/hosts", "a").write("127.0.0.1 dl.google.com\n")


def serve():
    build()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(CA, "server.crt"), os.path.join(CA, "server.key"))
    handler = lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=SITE)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    {"setup": setup, "serve": serve}[sys.argv[1]]()
