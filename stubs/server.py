#!/usr/bin/env python3
"""Stand-in for the release and sign-in server (/api/v1/...) on 127.0.0.1, for runs and tests.
It works from its settings: the port, the helper password, the registered nicknames and, when
given, a folder of release files offered with a version."""
import argparse, hashlib, io, json, os, secrets, time, uuid, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--password", default="solmebex")
parser.add_argument("--nickname", action="append", default=[], help="a registered nickname (repeatable)")
parser.add_argument("--release", help="a folder whose files make the release")
parser.add_argument("--version", default="2.0-r128")
settings = parser.parse_args()
tokens = {}  # token -> expiry, unix seconds


def release(folder, version):
    """The zip holds TEAM-SOLMEBEX-AutoInstall/manifest.json and payload/<Path> for each file.
    Its id comes from its bytes, so the same folder and version are the same release."""
    files, data = [], io.BytesIO()
    with zipfile.ZipFile(data, "w") as z:
        for top, dirs, names in os.walk(folder):
            dirs.sort()
            for name in sorted(names):
                body = open(os.path.join(top, name), "rb").read()
                path = os.path.relpath(os.path.join(top, name), folder).replace(os.sep, "/")
                files.append({"Path": path, "SHA256": hashlib.sha256(body).hexdigest(), "Size": len(body)})
                z.writestr(zipfile.ZipInfo("TEAM-SOLMEBEX-AutoInstall/payload/" + path), body)
        z.writestr(zipfile.ZipInfo("TEAM-SOLMEBEX-AutoInstall/manifest.json"), json.dumps({"Files": files}))
    body = data.getvalue()
    id = str(uuid.UUID(bytes=hashlib.sha256(body + version.encode()).digest()[:16]))
    return body, {"id": id, "version": version, "url": "/api/v1/updates/file/%s.zip" % id,
                  "size": len(body), "hash": hashlib.sha256(body).hexdigest()}


zip_bytes, offered = release(settings.release, settings.version) if settings.release else (None, None)


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/api/v1/updates/latest":
            self.answer(200, {"release": offered})
        elif offered and self.path == offered["url"]:
            self.answer(200, zip_bytes, "application/zip")
        else:
            self.answer(404, {"error": "없는 경로입니다."})

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        now = int(time.time())
        if self.path == "/api/v1/auth/password":
            if body.get("password") != settings.password:
                return self.answer(401, {"error": "비밀번호가 올바르지 않습니다."})
            token = secrets.token_hex(32)
            tokens[token] = now + 3600
            self.answer(200, {"token": token, "nonce": body.get("nonce"), "expires": now + 3600, "nicknameRequired": True})
        elif self.path == "/api/v1/auth/nickname":
            token = self.headers.get("Authorization", "").removeprefix("Bearer ")
            if token not in tokens:
                return self.answer(401, {"error": "인증 정보가 올바르지 않습니다."})
            ok = tokens[token] > now and body.get("nickname") in settings.nickname
            self.answer(200, {"ok": ok, "nickname": body.get("nickname"), "pid": body.get("pid"), "nonce": body.get("nonce"), "expires": now + 15})
        else:
            self.answer(404, {"error": "없는 경로입니다."})


ThreadingHTTPServer(("127.0.0.1", settings.port), Handler).serve_forever()
