"""Stand-in for Google's sign-in page, its token endpoint, the OAuth2 v2 userinfo call and the
Calendar v3 calendarList and events calls, which no machine here reaches.

It listens on 127.0.0.1 as an HTTP proxy. A CONNECT is answered 200 and that connection then
speaks TLS with the certificate that stubs/start made, so the Google.Apis packages talk to it as
they would to Google's hosts. Its data is one JSON account file (see stubs/account.json).
Usage: python3 server.py ACCOUNT.json CERT.pem KEY.pem; prints the port it listens on.
"""
import base64, hashlib, json, secrets, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlencode, urlsplit

account = json.load(open(sys.argv[1], encoding="utf-8"))
codes, refresh_tokens, access_tokens = {}, set(), set()
lock = threading.Lock()


def one(query, name):
    return query.get(name, [None])[0]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def send(self, status, body=None, headers=()):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if body is not None:
            self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def oauth_error(self, status, error):
        self.send(status, {"error": error, "error_description": error})

    def api_error(self, status, message):
        self.send(status, {"error": {"code": status, "message": message}})

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(sys.argv[2], sys.argv[3])
        tls = context.wrap_socket(self.connection, server_side=True)
        Handler(tls, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        if url.path == "/o/oauth2/v2/auth":
            return self.sign_in(query)
        token = self.headers.get("Authorization", "")[len("Bearer "):]
        if token not in access_tokens:
            return self.api_error(401, "Request had invalid authentication credentials.")
        parts = url.path.split("/")
        if url.path == "/oauth2/v2/userinfo":
            self.send(200, dict(account["user"], id="1"))
        elif url.path == "/calendar/v3/users/me/calendarList":
            items = [{"kind": "calendar#calendarListEntry", "id": c["id"], "summary": c["summary"]}
                     for c in account["calendars"]]
            self.send(200, {"kind": "calendar#calendarList", "items": items})
        elif len(parts) == 6 and parts[1:4] == ["calendar", "v3", "calendars"] and parts[5] == "events":
            self.events(unquote(parts[4]), query)
        else:
            self.api_error(404, "Not Found")

    def sign_in(self, query):
        redirect_uri = one(query, "redirect_uri") or ""
        if one(query, "client_id") != account["client_id"]:
            return self.oauth_error(401, "invalid_client")
        if urlsplit(redirect_uri).hostname not in ("127.0.0.1", "localhost", "::1"):
            return self.oauth_error(400, "invalid_request")
        if account["consent"]:
            code = secrets.token_urlsafe(16)
            with lock:
                codes[code] = (account["client_id"], redirect_uri, one(query, "code_challenge"))
            answer = {"code": code}
        else:
            answer = {"error": "access_denied"}
        if one(query, "state") is not None:
            answer["state"] = one(query, "state")
        self.send(302, headers=[("Location", redirect_uri + "?" + urlencode(answer))])

    def do_POST(self):
        if urlsplit(self.path).path != "/token":
            return self.api_error(404, "Not Found")
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        if (one(form, "client_id"), one(form, "client_secret")) != (account["client_id"], account["client_secret"]):
            return self.oauth_error(401, "invalid_client")
        grant = one(form, "grant_type")
        with lock:
            if grant == "authorization_code":
                client_id, redirect_uri, challenge = codes.pop(one(form, "code"), (None, None, None))
                verifier = one(form, "code_verifier") or ""
                digest = base64.urlsafe_b64encode(hashlib.sha256(verifier.encode()).digest()).rstrip(b"=").decode()
                if client_id is None or redirect_uri != one(form, "redirect_uri") or (challenge or digest) != digest:
                    return self.oauth_error(400, "invalid_grant")
                refresh = secrets.token_urlsafe(24)
                refresh_tokens.add(refresh)
            elif grant == "refresh_token":
                refresh = one(form, "refresh_token")
                if refresh not in refresh_tokens:
                    return self.oauth_error(400, "invalid_grant")
            else:
                return self.oauth_error(400, "unsupported_grant_type")
            access = secrets.token_urlsafe(24)
            access_tokens.add(access)
        self.send(200, {"access_token": access, "refresh_token": refresh, "expires_in": 3600,
                        "token_type": "Bearer"})

    def events(self, calendar_id, query):
        calendar = next((c for c in account["calendars"] if c["id"] == calendar_id), None)
        if calendar is None:
            return self.api_error(404, "Not Found")
        items = calendar["events"]
        if one(query, "showDeleted") != "true":
            items = [e for e in items if e.get("status") != "cancelled"]
        start = int(one(query, "pageToken") or 0)
        end = start + int(one(query, "maxResults") or 250)
        page = {"kind": "calendar#events", "summary": calendar["summary"], "items": items[start:end]}
        if end < len(items):
            page["nextPageToken"] = str(end)
        self.send(200, page)


server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
