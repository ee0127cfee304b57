#!/usr/bin/python3
"""Stand-in copier: the web UI of a Kyocera, Canon or Sindoh copier, for the address-book clients.

Usage: copier.py KIND IP MODEL [ADMIN_USER:PASSWORD]
  KIND kyocera: Command Center pages (menu, address list with paging, new-contact frame, detail view)
                on IP:80 and, with a self-signed certificate, IP:443.
  KIND canon / sindoh: plain address book on IP:80 (/address JSON + POST, /address/form, sindoh /smbtest),
                behind HTTP Basic admin login when ADMIN_USER:PASSWORD is given.
Every kind shows MODEL on / and keeps the entries it is sent: GET /entries.json lists them.
Its SNMP answer is stubs/snmp_agent.py IP MODEL, started beside it.
"""
import base64, html, json, os, shutil, socket, ssl, subprocess, sys, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

KIND, IP, MODEL = sys.argv[1], sys.argv[2], sys.argv[3]
ADMIN = sys.argv[4] if len(sys.argv) > 4 else None
ENTRIES = []
LOCK = threading.Lock()
PAGE = 10
E = html.escape

KY_FIELDS = [("arg06_sID", "번호"), ("arg07_Name", "이름"), ("arg25_furi", "이름(영문)"), ("arg08_Email", "E-mail"),
             ("arg09_SMBAddress", "SMB 호스트"), ("arg38", "SMB 포트"), ("arg10_SMBPathName", "SMB 경로"),
             ("arg11_SMBLoginName", "SMB 로그인 이름"), ("SMBPassword", "SMB 로그인 암호"),
             ("arg13_FTPAddress", "FTP 주소"), ("arg17_FAXNumber", "FAX 번호")]
FORM_FIELDS = {"smb": ["name", "host", "path", "user", "password"],
               "ftp": ["name", "host", "port", "path", "user", "password"],
               "email": ["name", "email"]}


def kyocera_top():
    return ("<h3>KYOCERA %s</h3><div style='float:left;width:160px'>"
            "<div onclick=\"document.getElementById('sub').style.display='block'\">주소장</div>"
            "<div id=sub style='display:none'><span onclick=\"document.getElementById('main').src="
            "'/AddrBook_Addr_List.htm?arg1=1&arg2=0&arg3='\">본체 주소장</span></div></div>"
            "<iframe id=main src='about:blank' style='width:900px;height:800px;border:0'></iframe>" % E(MODEL))


def kyocera_list(q):
    page = max(1, int(q.get("arg1", ["1"])[0] or 1))
    rows = sorted(ENTRIES, key=lambda e: int(e["arg06_sID"]))
    total = len(rows)
    first = (page - 1) * PAGE
    shown = rows[first:first + PAGE]
    body = ["<button data-bind='click: AddrxAdd' onclick='add()'>추가</button><table>"]
    for e in shown:
        body.append("<tr><td><input type=checkbox id=cusdoc%s></td><td><a href='#'>%s</a></td>"
                    "<td><a href='/AddrBook_Addr_NewCntct_Prpty.htm?arg4=1&arg5=%s'>%s</a></td></tr>"
                    % (e["arg06_sID"], e["arg06_sID"], e["arg06_sID"], E(e["arg07_Name"])))
    pages = max(1, (total + PAGE - 1) // PAGE)
    links = " ".join("<b>%d</b>" % n if n == page else "<a href='?arg1=%d&arg2=0&arg3='>%d</a>" % (n, n)
                     for n in range(1, pages + 1))
    text = "%d - %d / %d" % (first + 1, first + len(shown), total) if shown else "0 - 0 / 0"
    body.append("</table><div id=anchor>%s</div><span data-bind='html: addressText'>%s</span><div id=new></div>"
                "<script>function add(){var f=document.createElement('iframe');"
                "f.src='/AddrBook_Addr_NewCntct_Prpty.htm?arg4=0';f.style.width='700px';f.style.height='560px';"
                "document.getElementById('new').appendChild(f);}</script>" % (links, text))
    return "".join(body)


def kyocera_contact(q):
    if q.get("arg4", [""])[0] == "1":
        found = [e for e in ENTRIES if e["arg06_sID"] == q.get("arg5", [""])[0]]
        if not found:
            return None
        values, button = dict(found[0], SMBPassword=""), ""
    else:
        used = {int(e["arg06_sID"]) for e in ENTRIES}
        values = {"arg06_sID": str(min(n for n in range(1, 252) if n not in used))}
        button = "<input type=button name=submit001 value='저장' onclick='save()'>"
    rows = "".join("<div>%s <input name=%s%s value='%s'%s></div>" % (
        label, name, " type=password" if name == "SMBPassword" else "", E(values.get(name, "")),
        " readonly" if name == "arg06_sID" else "") for name, label in KY_FIELDS)
    return ("<form id=f>%s%s</form><script>function save(){fetch('/AddrBook_Addr_Save',{method:'POST',"
            "body:new URLSearchParams(new FormData(document.getElementById('f')))}).then(function(r){"
            "if(!r.ok)throw Error('HTTP '+r.status);window.parent.location.reload();})"
            ".catch(function(e){document.body.insertAdjacentText('beforeend',String(e));});}</script>" % (rows, button))


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind="text/html; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        if code == 401:
            self.send_header("WWW-Authenticate", 'Basic realm="admin"')
        self.end_headers()
        self.wfile.write(data)

    def page(self, inner):
        self.send(200, "<!doctype html><html><head><meta charset=utf-8><title>%s</title></head><body>%s</body></html>"
                  % (E(MODEL), inner))

    def admin(self):
        if ADMIN is None or self.headers.get("Authorization", "") == "Basic " + base64.b64encode(ADMIN.encode()).decode():
            return True
        self.send(401, "login required")
        return False

    def form(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        return {k: v[0] for k, v in parse_qs(raw, keep_blank_values=True).items()}

    def do_GET(self):
        url = urlsplit(self.path)
        q = parse_qs(url.query, keep_blank_values=True)
        with LOCK:
            if url.path == "/entries.json":
                return self.send(200, json.dumps(ENTRIES, ensure_ascii=False), "application/json")
            if KIND == "kyocera":
                if url.path == "/":
                    return self.page(kyocera_top())
                if url.path == "/AddrBook_Addr_List.htm":
                    return self.page(kyocera_list(q))
                if url.path == "/AddrBook_Addr_NewCntct_Prpty.htm":
                    inner = kyocera_contact(q)
                    return self.page(inner) if inner else self.send(404, "no such entry")
            else:
                if url.path == "/":
                    return self.page("<h1>%s</h1><ul>%s</ul>" % (E(MODEL), "".join(
                        "<li>%s</li>" % E(" / ".join(v for k, v in e.items() if k != "password")) for e in ENTRIES)))
                if url.path == "/address/form":
                    if self.admin():
                        kind = q.get("type", [""])[0]
                        self.page("<form method=post action='/address'><input type=hidden name=type value='%s'>%s</form>"
                                  % (E(kind), "".join("<input name=\"%s\">" % f for f in FORM_FIELDS.get(kind, []))))
                    return
                if url.path == "/address":
                    if self.admin():
                        self.send(200, json.dumps(ENTRIES, ensure_ascii=False), "application/json")
                    return
        self.send(404, "not found")

    def do_POST(self):
        url = urlsplit(self.path)
        if KIND == "kyocera" and url.path == "/AddrBook_Addr_Save":
            f = self.form()
            with LOCK:
                if any(e["arg06_sID"] == f.get("arg06_sID") for e in ENTRIES):
                    return self.send(409, "number in use")
                ENTRIES.append({name: f.get(name, "") for name, _ in KY_FIELDS})
            return self.send(200, "saved")
        if (KIND != "kyocera" and url.path == "/address") or (KIND == "sindoh" and url.path == "/smbtest"):
            if not self.admin():
                return
            f = self.form()
            if url.path == "/smbtest":
                try:
                    socket.create_connection((f.get("host", ""), 445), timeout=3).close()
                    result = {"connected": True, "login": None, "message": "445 연결됨"}
                except OSError as e:
                    result = {"connected": False, "login": None, "message": str(e)}
                return self.send(200, json.dumps(result, ensure_ascii=False), "application/json")
            with LOCK:
                if f.get("id"):
                    old = [e for e in ENTRIES if e["id"] == f["id"]]
                    if not old:
                        return self.send(404, "no such entry")
                    old[0].update(f)
                else:
                    f["id"] = str(max([int(e["id"]) for e in ENTRIES] + [0]) + 1)
                    ENTRIES.append(f)
            return self.send(200, json.dumps(f, ensure_ascii=False), "application/json")
        self.send(404, "not found")

    def log_message(self, *args):
        pass


def serve(server):
    threading.Thread(target=server.serve_forever, daemon=True).start()


serve(ThreadingHTTPServer((IP, 80), Handler))
if KIND == "kyocera":
    folder = tempfile.mkdtemp()
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj",
                    "/CN=" + IP, "-addext", "subjectAltName=IP:" + IP, "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(cert, key)
    shutil.rmtree(folder)
    secure = ThreadingHTTPServer((IP, 443), Handler)
    secure.socket = tls.wrap_socket(secure.socket, server_side=True)
    serve(secure)
print("copier %s %s on %s ready" % (KIND, MODEL, IP), flush=True)
threading.Event().wait()
