#!/usr/bin/python3
"""Stand-in mail server for the E-MAIL scan test: plain SMTP (no TLS) with AUTH LOGIN.
Accepts only the user/password given here; keeps each accepted message as a .eml file.
Usage: smtp_server.py HOST PORT USER PASSWORD MAILDIR   (e.g. 127.0.0.1 2525 scan@test.local pw /tmp/mail)"""
import base64, itertools, os, socketserver, sys, time

HOST, PORT, USER, PASSWORD, MAILDIR = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4], sys.argv[5]
COUNT = itertools.count(1)


class Session(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + "\r\n").encode())

    def recv(self):
        line = self.rfile.readline()
        if not line:
            raise EOFError
        return line.decode("utf-8", "replace").rstrip("\r\n")

    def handle(self):
        authed, rcpt = False, []
        self.send("220 stand-in ESMTP ready")
        try:
            while True:
                line = self.recv()
                cmd = line[:4].upper()
                if cmd in ("EHLO", "HELO"):
                    self.send("250-stand-in\r\n250-AUTH LOGIN\r\n250 8BITMIME")
                elif cmd == "STAR":
                    self.send("454 4.7.0 TLS not available")
                elif line.upper().startswith("AUTH LOGIN"):
                    first = line[10:].strip()
                    if not first:
                        self.send("334 VXNlcm5hbWU6")
                    user = base64.b64decode(first or self.recv()).decode()
                    self.send("334 UGFzc3dvcmQ6")
                    password = base64.b64decode(self.recv()).decode()
                    authed = user == USER and password == PASSWORD
                    self.send("235 2.7.0 Authentication successful" if authed else "535 5.7.8 Authentication credentials invalid")
                elif cmd == "MAIL":
                    self.send("250 OK" if authed else "530 5.7.0 Authentication required")
                elif cmd == "RCPT":
                    rcpt.append(line[8:].strip())
                    self.send("250 OK")
                elif cmd == "DATA" and not (authed and rcpt):
                    self.send("503 5.5.1 Bad sequence of commands")
                elif cmd == "DATA":
                    self.send("354 End data with <CR><LF>.<CR><LF>")
                    lines = []
                    while True:
                        part = self.recv()
                        if part == ".":
                            break
                        lines.append(part[1:] if part.startswith("..") else part)
                    name = os.path.join(MAILDIR, "%d-%d.eml" % (time.time(), next(COUNT)))
                    with open(name, "w", encoding="utf-8") as f:
                        f.write("X-Rcpt: " + ", ".join(rcpt) + "\r\n" + "\r\n".join(lines) + "\r\n")
                    rcpt = []
                    self.send("250 OK queued")
                elif cmd == "QUIT":
                    self.send("221 Bye")
                    return
                elif cmd in ("RSET", "NOOP"):
                    self.send("250 OK")
                else:
                    self.send("502 5.5.2 Command not recognized")
        except (EOFError, ConnectionError, ValueError):
            pass


os.makedirs(MAILDIR, exist_ok=True)
socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer((HOST, PORT), Session) as server:
    server.serve_forever()
