#!/usr/bin/env python3
"""Stand-in for the Privotro API server, which can't be had here.

A small working replacement written from ApiClient's calls: Telegram login codes, sign-in by
code or by a Google ID token, token refresh and logout, and each account's VPN devices with
their subscription links. Python 3 standard library only, all state in memory, on 127.0.0.1.

    python3 stubs/api_server.py [PORT]      (default 8787; 0 takes a free port)

Settings (environment):
    PRIVOTRO_STUB_ACCESS_TTL        seconds an access token lives (300)
    PRIVOTRO_STUB_PROVISION_SECONDS seconds before a new device turns "ready" (3)
    PRIVOTRO_STUB_GOOGLE_CLIENT_ID / PRIVOTRO_STUB_GOOGLE_CLIENT_SECRET
                                    the desktop OAuth client; an empty value is sent as null
"""
import base64
import json
import os
import re
import secrets
import string
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ACCESS_TTL = float(os.environ.get("PRIVOTRO_STUB_ACCESS_TTL", "300"))
PROVISION_SECONDS = float(os.environ.get("PRIVOTRO_STUB_PROVISION_SECONDS", "3"))
GOOGLE_CLIENT_ID = os.environ.get("PRIVOTRO_STUB_GOOGLE_CLIENT_ID", "privotro-desktop.apps.googleusercontent.com") or None
GOOGLE_CLIENT_SECRET = os.environ.get("PRIVOTRO_STUB_GOOGLE_CLIENT_SECRET", "") or None
CODE_TTL = 600
TELEGRAM_ACCOUNT = "telegram:100001"  # the stand-in's one Telegram user
REALITY_KEY = base64.urlsafe_b64encode(secrets.token_bytes(32)).rstrip(b"=").decode()
REALITY_SID = secrets.token_hex(4)

lock = threading.Lock()
codes = {}      # code -> (account, expires at)
refreshes = {}  # refresh token -> account
accesses = {}   # access token -> (account, refresh token, expires at)
devices = {}    # id -> device dict with "account", "uuid", "ready_at"
next_device_id = [1]


class Error(Exception):
    def __init__(self, status, detail):
        super().__init__(detail)
        self.status, self.detail = status, detail


def issue_tokens(account):
    refresh = secrets.token_urlsafe(32)
    access = secrets.token_urlsafe(32)
    refreshes[refresh] = account
    accesses[access] = (account, refresh, time.time() + ACCESS_TTL)
    return {"access_token": access, "refresh_token": refresh}


def jwt_payload(token):
    try:
        part = token.split(".")[1]
        return json.loads(base64.urlsafe_b64decode(part + "=" * (-len(part) % 4)))
    except (IndexError, ValueError, AttributeError):
        return None


def device_view(d):
    status = "ready" if time.time() >= d["ready_at"] else "pending"
    return {"id": d["id"], "name": d["name"], "status": status, "is_revoked": False}


def links(d):
    u = d["uuid"]
    return [
        f"vless://{u}@xh.privotro.example:443?type=xhttp&security=tls&sni=xh.privotro.example"
        f"&path=%2Fxhttp#Privotro%20XHTTP",
        f"vless://{u}@ws.privotro.example:443?type=ws&security=tls&sni=ws.privotro.example"
        f"&host=ws.privotro.example&path=%2Fvless&fp=chrome&alpn=http%2F1.1#Privotro%20WS",
        f"vless://{u}@rl.privotro.example:443?type=tcp&security=reality&sni=www.example.com"
        f"&pbk={REALITY_KEY}&sid={REALITY_SID}&fp=chrome&flow=xtls-rprx-vision#Privotro%20Reality",
    ]


def handle(method, path, body, bearer):
    """Returns the JSON reply for one request, or raises Error."""
    if method == "POST" and path == "/bot/login-code":
        code = "".join(secrets.choice(string.ascii_uppercase + string.digits) for _ in range(6))
        codes[code] = (TELEGRAM_ACCOUNT, time.time() + CODE_TTL)
        return {"code": code}

    if method == "POST" and path == "/app/auth/login-by-code":
        entry = codes.pop(str(body.get("code", "")).strip().upper(), None)
        if entry is None or entry[1] < time.time():
            raise Error(400, "Код неверный или устарел. Получите новый код в Telegram-боте.")
        return {"tokens": issue_tokens(entry[0])}

    if method == "GET" and path == "/web/auth/google/config":
        return {"desktop_client_id": GOOGLE_CLIENT_ID, "desktop_client_secret": GOOGLE_CLIENT_SECRET}

    if method == "POST" and path == "/app/auth/google":
        # Google is not rebuilt: the token's signature is not checked, only its audience and email.
        claims = jwt_payload(body.get("credential"))
        if not claims or not GOOGLE_CLIENT_ID or claims.get("aud") != GOOGLE_CLIENT_ID or not claims.get("email"):
            raise Error(401, "Google-токен не принят.")
        return {"tokens": issue_tokens("google:" + str(claims["email"]).lower())}

    if method == "POST" and path == "/app/auth/refresh":
        account = refreshes.pop(str(body.get("refresh_token", "")), None)
        if account is None:
            raise Error(401, "Сессия завершена. Войдите снова.")
        return issue_tokens(account)

    if method == "POST" and path == "/app/auth/logout":
        token = str(body.get("refresh_token", ""))
        refreshes.pop(token, None)
        for access in [a for a, v in accesses.items() if v[1] == token]:
            del accesses[access]
        return {}

    if not path.startswith("/me/"):
        raise Error(404, "Не найдено.")
    entry = accesses.get(bearer or "")
    if entry is None or entry[2] < time.time():
        raise Error(401, "Требуется вход.")
    account = entry[0]

    if method == "GET" and path == "/me/vpn-devices":
        mine = [device_view(d) for d in devices.values() if d["account"] == account]
        return {"devices": mine}

    if method == "POST" and path == "/me/vpn-devices":
        name = str(body.get("name") or "").strip()
        if not name:
            raise Error(422, "Укажите имя устройства.")
        d = {"id": next_device_id[0], "name": name, "platform": body.get("platform"), "account": account,
             "uuid": str(uuid.uuid4()), "ready_at": time.time() + PROVISION_SECONDS}
        next_device_id[0] += 1
        devices[d["id"]] = d
        return {"device": device_view(d)}

    match = re.fullmatch(r"/me/vpn-devices/(\d+)/subscription", path)
    if method == "GET" and match:
        d = devices.get(int(match.group(1)))
        if d is None or d["account"] != account:
            raise Error(404, "Устройство не найдено.")
        if device_view(d)["status"] != "ready":
            raise Error(409, "Устройство ещё настраивается.")
        return {"manual_urls": links(d)}

    raise Error(404, "Не найдено.")


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, data):
        raw = json.dumps(data, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def serve(self, method):
        try:
            length = int(self.headers.get("Content-Length") or 0)
            body = json.loads(self.rfile.read(length).decode("utf-8")) if length else {}
            if not isinstance(body, dict):
                raise ValueError("not an object")
        except ValueError:
            return self.reply(400, {"detail": "Некорректный JSON."})
        auth = self.headers.get("Authorization", "")
        bearer = auth[7:] if auth.startswith("Bearer ") else None
        try:
            with lock:
                result = handle(method, self.path.split("?")[0], body, bearer)
        except Error as e:
            return self.reply(e.status, {"detail": e.detail})
        self.reply(200, result)

    def do_GET(self):
        self.serve("GET")

    def do_POST(self):
        self.serve("POST")

    def log_message(self, fmt, *args):
        print("api: " + fmt % args, flush=True)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
