#!/usr/bin/env python3
"""Stand-in for the outside services that the programs call over HTTPS, for running and testing here:
the vendor's update feed (vendor.example) and the LorbeVan service (lorbevan.example, lorbevan.fr).
One server on 127.0.0.1:443; stubs/start maps the three names to it and trusts its certificate.
Routes: GET /downloads/messenger-latest.json (feed.json beside this file) and
/messenger-client-api.php?service=health|transport|games-login|games|news (news.json beside this file).
Each request is appended to server.log beside this file (service and op)."""
import base64, json, os, secrets, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
lock = threading.Lock()
sessions = {}   # transport session -> bytes sent to it and not yet returned
tokens = {}     # games token -> account
games = {}      # game id -> game


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def read_file(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as f:
        return json.load(f)


def transport(body):
    op = body.get("op")
    if op == "open":
        session = secrets.token_hex(8)
        sessions[session] = b""
        return {"session": session}
    session = str(body.get("session"))
    if op == "exchange":
        if session not in sessions:
            return {"data": "", "closed": True}
        # The stand-in's peer returns every byte it is sent.
        data = sessions[session] + base64.b64decode(body.get("data") or "")
        sessions[session] = b""
        return {"data": base64.b64encode(data).decode(), "closed": False}
    if op == "close":
        sessions.pop(session, None)
        return {}
    raise Refused(400, "Operation inconnue.")


def login(body):
    email = str(body.get("email") or "").strip().lower()
    if not email or not body.get("password"):
        raise Refused(401, "Adresse et mot de passe requis.")
    token = secrets.token_hex(16)
    tokens[token] = email
    return {"token": token}


def four(board, row, col, player):
    for dr, dc in ((0, 1), (1, 0), (1, 1), (1, -1)):
        count = 1
        for sign in (1, -1):
            r, c = row + sign * dr, col + sign * dc
            while 0 <= r < 6 and 0 <= c < 7 and board[r * 7 + c] == player:
                count += 1
                r, c = r + sign * dr, c + sign * dc
        if count >= 4:
            return True
    return False


def play(account, body):
    op = body.get("op")
    if op == "list":
        return {"games": [g for g in games.values() if account in (g["host"], g["guest"])]}
    if op == "create":
        peer = str(body.get("peer") or "").strip().lower()
        if not peer or peer == account:
            raise Refused(400, "Contact invalide.")
        game = {"id": secrets.token_hex(8), "host": account, "guest": peer, "turn": account,
                "status": "waiting", "winner": "", "board": [0] * 42, "revision": 0}
        games[game["id"]] = game
        return game
    game = games.get(str(body.get("id")))
    if game is None or account not in (game["host"], game["guest"]):
        raise Refused(404, "Partie introuvable.")
    if op == "state":
        return game
    if op in ("accept", "decline"):
        if account != game["guest"] or game["status"] != "waiting":
            raise Refused(409, "Cette invitation ne peut plus etre acceptee ou refusee.")
        game["status"] = "playing" if op == "accept" else "declined"
    elif op == "resign":
        if game["status"] != "playing":
            raise Refused(409, "La partie n'est pas en cours.")
        game["status"] = "finished"
        game["winner"] = game["guest"] if account == game["host"] else game["host"]
    elif op == "move":
        if game["status"] != "playing":
            raise Refused(409, "La partie n'est pas en cours.")
        if game["turn"] != account:
            raise Refused(409, "Ce n'est pas votre tour.")
        if body.get("revision") != game["revision"]:
            raise Refused(409, "La partie a change, rechargez-la.")
        col = body.get("column")
        if not isinstance(col, int) or not 0 <= col < 7:
            raise Refused(400, "Colonne invalide.")
        board = game["board"]
        rows = [r for r in range(5, -1, -1) if board[r * 7 + col] == 0]
        if not rows:
            raise Refused(409, "Colonne pleine.")
        player = 1 if account == game["host"] else 2
        board[rows[0] * 7 + col] = player
        if four(board, rows[0], col, player):
            game["status"], game["winner"] = "finished", account
        elif 0 not in board:
            game["status"] = "finished"
        else:
            game["turn"] = game["guest"] if account == game["host"] else game["host"]
    else:
        raise Refused(400, "Operation inconnue.")
    game["revision"] += 1
    return game


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_request(self):
        url = urlsplit(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if url.path == "/downloads/messenger-latest.json" and self.command == "GET":
            return self.answer(200, read_file("feed.json"))
        if url.path != "/messenger-client-api.php":
            return self.answer(404, {"error": "Introuvable."})
        service = parse_qs(url.query).get("service", [""])[0]
        try:
            body = json.loads(raw or b"{}") if self.command == "POST" else {}
            with lock:
                with open(os.path.join(HERE, "server.log"), "a") as log:
                    log.write("%s %s %s\n" % (self.command, service, body.get("op", "")))
                if service == "health":
                    return self.answer(200, {"protocol": 1})
                if service == "news":
                    return self.answer(200, read_file("news.json"))
                if self.command != "POST":
                    raise Refused(405, "Methode refusee.")
                if service == "transport":
                    return self.answer(200, transport(body))
                if service == "games-login":
                    return self.answer(200, login(body))
                if service == "games":
                    header = self.headers.get("X-SV-Game-Authorization") or self.headers.get("Authorization") or ""
                    account = tokens.get(header[7:] if header.startswith("Bearer ") else "")
                    if account is None:
                        raise Refused(401, "Session de jeu expiree, reconnectez-vous.")
                    return self.answer(200, play(account, body))
                raise Refused(404, "Service inconnu.")
        except Refused as refused:
            self.answer(refused.status, {"error": str(refused)})
        except ValueError:
            self.answer(400, {"error": "Requete invalide."})

    do_GET = do_POST = handle_request

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "pki", "server.crt"), os.path.join(HERE, "pki", "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("stand-in listening on https://127.0.0.1:443", flush=True)
    server.serve_forever()
