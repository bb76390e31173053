#!/usr/bin/env python3
"""Stand-in for the launcher's own web server, for trying the launcher on one machine.

Publishes a client folder (the channel's Cliente/ tree) and a base zip as the channel REF, laid out as
the launcher reads it:

    /{ref}/manifest.json        computed from the files served: sizes, sha256, a commit from their content
    /{ref}/{path}               each listed file; the base zip is listed as "base.zip"
    /patchnotes_api.php?lang=en the notes file given, as it is
    /launcher/EvnoVo.exe        with --launcher EXE --version X.Y.Z, the launcher's own update

The manifest is made again at every request, so a change to the folder is published at once.
Bound to 127.0.0.1 only.
"""
import argparse, hashlib, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

LAUNCHER_PATH = "launcher/EvnoVo.exe"


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as handle:
        for chunk in iter(lambda: handle.read(1 << 20), b""):
            digest.update(chunk)
    return digest.hexdigest()


def entry(path, served):
    return {"path": path, "size": os.path.getsize(served), "sha256": sha256(served)}


def published(options):
    """Every file of the channel, by its manifest path, with where it lies on disk."""
    files = {}
    for folder, _, names in os.walk(options.client):
        for name in names:
            served = os.path.join(folder, name)
            files[os.path.relpath(served, options.client).replace(os.sep, "/")] = served
    files["base.zip"] = options.base
    return dict(sorted(files.items()))


def manifest(options, files):
    listed = [entry(path, served) for path, served in files.items()]
    commit = hashlib.sha1(json.dumps(listed, sort_keys=True).encode()).hexdigest()
    document = {"commit": commit, "base": "base.zip", "files": listed}
    if options.launcher:
        document["launcher"] = {"version": options.version, **entry(LAUNCHER_PATH, options.launcher)}
    return json.dumps(document).encode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        options = self.server.options
        path = unquote(urlsplit(self.path).path)
        prefix = f"/{options.ref}/"
        body = None
        if path == "/patchnotes_api.php":
            with open(options.notes, "rb") as handle:
                body = handle.read()
        elif path == "/" + LAUNCHER_PATH and options.launcher:
            body = open(options.launcher, "rb").read()
        elif path.startswith(prefix):
            files = published(options)
            relative = path[len(prefix):]
            if relative == "manifest.json":
                body = manifest(options, files)
            elif relative in files:
                body = open(files[relative], "rb").read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--client", required=True, help="the channel's Cliente/ folder")
    parser.add_argument("--base", required=True, help="the base zip (game executables and data/things)")
    parser.add_argument("--notes", required=True, help='the patch notes, JSON {"notes": [...]}')
    parser.add_argument("--ref", default="main", help="the channel's ref (main is the Stable channel's)")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--launcher", help="a launcher .exe to offer as its own update")
    parser.add_argument("--version", default="0.0.0", help="the version of --launcher")
    options = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.options = options
    print(f"channel {options.ref}: http://127.0.0.1:{options.port}/{options.ref}/manifest.json", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
