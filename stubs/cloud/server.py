#!/usr/bin/env python3
"""Stand-in for the Dropbox, Google Drive and OneDrive services, not part of Atlas.

A small HTTP server on 127.0.0.1 answering the sign-in, token and file calls that Atlas makes
(src/CloudAccount.cs, src/CloudStores.cs) once ATLAS_CLOUD_ENDPOINT=http://127.0.0.1:PORT points
them here. The authorize page signs nobody in: it redirects straight to the loopback callback with
a code and the state. The token call checks the code, the redirect address, the client id and
the PKCE verifier against the challenge (S256). Files are kept in memory, one store per
provider; uploads never replace a name where the real service would refuse.

Usage: python3 stubs/cloud/server.py [port]   (default 8765)
"""
import base64, hashlib, json, secrets, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

codes, tokens, refresh = {}, {}, {}          # code -> grant; access token -> provider; refresh token -> provider
stores = {"dropbox": {}, "google": {}, "onedrive": {}}   # id -> (name, bytes)
sessions = {}                                 # upload session -> name
AUTHORIZE = {"/oauth2/authorize": "dropbox", "/o/oauth2/v2/auth": "google", "/consumers/oauth2/v2.0/authorize": "onedrive"}
TOKEN = {"/oauth2/token": "dropbox", "/token": "google", "/consumers/oauth2/v2.0/token": "onedrive"}


def challenge(verifier):
    return base64.urlsafe_b64encode(hashlib.sha256(verifier.encode()).digest()).rstrip(b"=").decode()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=b"", kind="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def provider(self):
        auth = self.headers.get("Authorization", "")
        return tokens.get(auth[7:]) if auth.startswith("Bearer ") else None

    def store(self, provider, name, data):
        if any(n == name for n, _ in stores[provider].values()):
            return None
        key = "id:" + secrets.token_hex(8) if provider == "dropbox" else secrets.token_hex(12)
        stores[provider][key] = (name, data)
        return key

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if url.path in AUTHORIZE:
            one = {k: v[0] for k, v in query.items()}
            if one.get("response_type") != "code" or one.get("code_challenge_method") != "S256":
                return self.reply(400, {"error": "invalid_request"})
            code = secrets.token_urlsafe(16)
            codes[code] = (AUTHORIZE[url.path], one["client_id"], one["redirect_uri"], one["code_challenge"])
            target = one["redirect_uri"] + "?" + urllib.parse.urlencode({"code": code, "state": one["state"]})
            return self.reply(302, b"", "text/plain", [("Location", target)])
        provider = self.provider()
        if provider is None:
            return self.reply(401, {"error": "invalid_token"})
        files = stores[provider]
        if provider == "google" and url.path == "/drive/v3/files":
            return self.reply(200, {"files": [{"id": k, "name": n} for k, (n, _) in files.items()]})
        if provider == "google" and url.path.startswith("/drive/v3/files/") and query.get("alt") == ["media"]:
            item = files.get(urllib.parse.unquote(url.path[len("/drive/v3/files/"):]))
            return self.reply(200, item[1], "application/octet-stream") if item else self.reply(404, {"error": "notFound"})
        if provider == "onedrive" and url.path == "/v1.0/me/drive/special/approot/children":
            return self.reply(200, {"value": [{"id": k, "name": n} for k, (n, _) in files.items()]})
        if provider == "onedrive" and url.path.startswith("/v1.0/me/drive/items/") and url.path.endswith("/content"):
            item = files.get(urllib.parse.unquote(url.path[len("/v1.0/me/drive/items/"):-len("/content")]))
            return self.reply(200, item[1], "application/octet-stream") if item else self.reply(404, {"error": "itemNotFound"})
        self.reply(404, {"error": "unknown call"})

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        data = self.body()
        if url.path in TOKEN:
            form = {k: v[0] for k, v in urllib.parse.parse_qs(data.decode()).items()}
            name = TOKEN[url.path]
            if form.get("grant_type") == "authorization_code":
                grant = codes.pop(form.get("code"), None)
                if (grant is None or grant[0] != name or grant[1] != form.get("client_id") or grant[2] != form.get("redirect_uri")
                        or challenge(form.get("code_verifier", "")) != grant[3] or (name == "google" and not form.get("client_secret"))):
                    return self.reply(400, {"error": "invalid_grant"})
            elif form.get("grant_type") != "refresh_token" or refresh.get(form.get("refresh_token")) != name:
                return self.reply(400, {"error": "invalid_grant"})
            access, renew = secrets.token_urlsafe(24), secrets.token_urlsafe(24)
            tokens[access], refresh[renew] = name, name
            return self.reply(200, {"access_token": access, "refresh_token": renew, "token_type": "bearer", "expires_in": 3600})
        provider = self.provider()
        if provider is None:
            return self.reply(401, {"error": "invalid_token"})
        if provider == "dropbox" and url.path == "/2/files/upload":
            arg = json.loads(self.headers["Dropbox-API-Arg"])
            key = self.store("dropbox", arg["path"].lstrip("/"), data) if arg.get("mode") == "add" and not arg.get("autorename") else None
            return self.reply(200, {"id": key, "name": arg["path"].lstrip("/")}) if key else self.reply(409, {"error_summary": "path/conflict/file/"})
        if provider == "dropbox" and url.path == "/2/files/download":
            item = stores["dropbox"].get(json.loads(self.headers["Dropbox-API-Arg"])["path"])
            return self.reply(200, item[1], "application/octet-stream") if item else self.reply(409, {"error_summary": "path/not_found/"})
        if provider == "dropbox" and url.path == "/2/files/list_folder":
            entries = [{".tag": "file", "id": k, "name": n} for k, (n, _) in stores["dropbox"].items()]
            return self.reply(200, {"entries": entries, "has_more": False, "cursor": "end"})
        if provider == "google" and url.path == "/upload/drive/v3/files":
            boundary = self.headers["Content-Type"].split("boundary=", 1)[1].encode()
            parts = data.split(b"--" + boundary)
            meta = json.loads(parts[1].split(b"\r\n\r\n", 1)[1].rstrip(b"\r\n"))
            content = parts[2].split(b"\r\n\r\n", 1)[1][:-2]
            key = self.store("google", meta["name"], content)
            return self.reply(200, {"id": key})
        if provider == "onedrive" and url.path.startswith("/v1.0/me/drive/special/approot:/") and url.path.endswith(":/createUploadSession"):
            name = urllib.parse.unquote(url.path[len("/v1.0/me/drive/special/approot:/"):-len(":/createUploadSession")])
            if any(n == name for n, _ in stores["onedrive"].values()):
                return self.reply(409, {"error": {"code": "nameAlreadyExists"}})
            session = secrets.token_hex(12)
            sessions[session] = name
            host = self.headers.get("Host")
            return self.reply(200, {"uploadUrl": "http://" + host + "/upload-session/" + session})
        self.reply(404, {"error": "unknown call"})

    def do_PUT(self):
        url = urllib.parse.urlsplit(self.path)
        data = self.body()
        name = sessions.pop(url.path[len("/upload-session/"):], None) if url.path.startswith("/upload-session/") else None
        if name is None:
            return self.reply(404, {"error": "unknown call"})
        if self.headers.get("Content-Range") != "bytes 0-%d/%d" % (len(data) - 1, len(data)):
            return self.reply(416, {"error": "range"})
        key = self.store("onedrive", name, data)
        return self.reply(201, {"id": key, "name": name}) if key else self.reply(409, {"error": {"code": "nameAlreadyExists"}})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("cloud stand-in on http://127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
