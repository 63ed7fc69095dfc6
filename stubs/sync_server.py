#!/usr/bin/env python3
"""Stand-in for the REST sync server (www.sync-service.example) that the program talks to.

A small working replacement, written from src/RalleRio/Remote.cs: accounts from the command line,
state in memory. It listens on 127.0.0.1 and is reached through the program's proxy setting
(proxy server http://127.0.0.1:PORT, HTTPS off), so requests come with absolute URIs.

    python3 stubs/sync_server.py --port 8123 --user demo:demo [--proxy-user NAME:PASSWORD]
"""
import argparse
import base64
import hashlib
import itertools
import re
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit
from xml.dom import minidom
from xml.sax.saxutils import escape

NS = "http://restsync.org/ns/restsync/1/"
PIM_NS = "http://restsync.org/ns/pim/pim/1/"
REALM = "restsync"


def children(node, name=None):
    return [c for c in node.childNodes
            if c.nodeType == c.ELEMENT_NODE and (name is None or c.localName == name)]


def child(node, name):
    found = children(node, name)
    return found[0] if found else None


def text(node, name):
    c = child(node, name) if node is not None else None
    return "".join(t.data for t in c.childNodes if t.nodeType == t.TEXT_NODE).strip() if c else None


def md5(s):
    return hashlib.md5(s.encode("utf-8")).hexdigest()


class Device:
    def __init__(self, uuid_, username, password):
        self.id = uuid.uuid4().hex
        self.uuid = uuid_
        self.username = username
        self.password = password
        self.anchor = None
        self.luids = {}  # contact id -> this device's luid
        self.known = {}  # contact id -> version this device has


class Account:
    def __init__(self, name, password):
        self.name = name
        self.password = password
        self.id = uuid.uuid4().hex
        self.devices = {}  # device id -> Device
        self.contacts = {}  # contact id -> {"xml", "version", "deleted"}
        self.version = itertools.count(1)

    def add_contact(self, xml):
        cid = uuid.uuid4().hex
        self.contacts[cid] = {"xml": xml, "version": next(self.version), "deleted": False}
        return cid


class Session:
    def __init__(self, account, device, fast, way):
        self.account = account
        self.device = device
        self.fast = fast
        self.way = way
        self.sent = set()  # contact ids the device sent in this session
        self.previous = {}  # luid -> contact id, the device's map before this slow sync
        self.created = {}  # number -> contact id, for the luid map


class State:
    def __init__(self, users, proxy_user):
        self.accounts = {name: Account(name, pw) for name, pw in users}
        self.proxy_user = proxy_user
        self.sessions = {}
        self.pending = {}  # device id -> Device registered but not yet linked to an account
        self.nonces = set()
        self.lock = threading.Lock()

    def device(self, device_id):
        for account in self.accounts.values():
            if device_id in account.devices:
                return account, account.devices[device_id]
        return None, None

    def device_by_username(self, username):
        for account in self.accounts.values():
            for d in account.devices.values():
                if d.username == username:
                    return d
        return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    state = None

    def log_message(self, fmt, *args):
        sys.stderr.write("sync_server: " + (fmt % args) + "\n")

    # --- replies ---

    def reply(self, status, body="", headers=()):
        data = body.encode("utf-8")
        self.send_response(status)
        if data:
            self.send_header("Content-Type", "application/xml")
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def xml(self, inner, status=200, headers=()):
        self.reply(status, '<?xml version="1.0" encoding="UTF-8"?>\n<restsync xmlns="%s">%s</restsync>\n'
                   % (NS, inner), headers)

    def error(self, status, message, headers=()):
        self.xml("<error><message>%s</message></error>" % escape(message), status, headers)

    # --- authentication ---

    def proxy_ok(self):
        if not self.state.proxy_user:
            return True
        expected = "Basic " + base64.b64encode(self.state.proxy_user.encode("utf-8")).decode("ascii")
        if self.headers.get("Proxy-Authorization") == expected:
            # Asked for only until it has come once, as the program's runtime does not send it
            # again on requests that pre-authenticate with the server.
            self.state.proxy_user = None
            return True
        self.error(407, "Proxy authentication required",
                   [("Proxy-Authenticate", 'Basic realm="sync proxy"')])
        return False

    def basic_account(self):
        """The account of a valid Basic Authorization header, else None after a 401."""
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Basic "):
            try:
                name, _, password = base64.b64decode(auth[6:]).decode("utf-8").partition(":")
            except ValueError:
                name = password = None
            account = self.state.accounts.get(name)
            if account and account.password == password:
                return account
        self.error(401, "Invalid username or password",
                   [("WWW-Authenticate", 'Basic realm="%s"' % REALM)])
        return None

    def digest_device(self):
        """The device of a valid Digest (MD5, qop auth) Authorization header, else None after a 401."""
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Digest "):
            p = dict((k, v1 or v2) for k, v1, v2 in re.findall(r'(\w+)=(?:"([^"]*)"|([^,\s]*))', auth[7:]))
            device = self.state.device_by_username(p.get("username"))
            if device and p.get("nonce") in self.state.nonces:
                ha1 = md5("%s:%s:%s" % (device.username, p.get("realm", REALM), device.password))
                ha2 = md5("%s:%s" % (self.command, p.get("uri", "")))
                if p.get("qop"):
                    expected = md5(":".join([ha1, p["nonce"], p.get("nc", ""), p.get("cnonce", ""), p["qop"], ha2]))
                else:
                    expected = md5("%s:%s:%s" % (ha1, p["nonce"], ha2))
                if p.get("response") == expected:
                    return device
        nonce = uuid.uuid4().hex
        self.state.nonces.add(nonce)
        self.error(401, "Unauthorized", [("WWW-Authenticate", 'Digest realm="%s", nonce="%s", qop="auth", algorithm=MD5'
                                          % (REALM, nonce))])
        return None

    # --- dispatch ---

    def handle_any(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8") if length else ""
        if not self.proxy_ok():
            return
        path = urlsplit(self.path).path.strip("/")
        parts = path.split("/")
        doc = minidom.parseString(body).documentElement if body else None
        with self.state.lock:
            if path == "ws/rest/users/login" and self.command == "POST":
                return self.login(doc)
            if path == "ws/rest/device" and self.command == "POST":
                return self.create_device(doc)
            if parts[:3] == ["ws", "rest", "user"] and len(parts) >= 5 and parts[4] == "devices":
                return self.user_devices(parts, doc)
            if parts[:3] == ["ws", "rest", "device"] and len(parts) >= 5 and parts[4] == "sync":
                device = self.digest_device()
                if device is None:
                    return
                if len(parts) == 5 and self.command == "POST":
                    return self.sync_begin(device, doc)
                session = self.state.sessions.get(parts[5] if len(parts) > 5 else None)
                if session is None or session.device is not device:
                    return self.error(404, "Unknown synchronization session")
                if self.command == "PUT":
                    return self.sync_put(session, doc)
                if self.command == "GET":
                    return self.sync_get(session)
        self.error(404, "Not found: " + path)

    do_GET = do_POST = do_PUT = handle_any

    # --- REST calls ---

    def login(self, doc):
        user = child(doc, "user")
        account = self.state.accounts.get(text(user, "username"))
        if account is None or account.password != text(user, "password"):
            return self.error(401, "Invalid username or password")
        inner = "<user><id>%s</id></user>" % account.id
        device_uuid = text(child(doc, "device"), "uuid")
        for d in account.devices.values():
            if d.uuid == device_uuid:
                inner += "<device><username>%s</username><password>%s</password><id>%s</id></device>" % (
                    escape(d.username), escape(d.password), d.id)
        self.xml(inner)

    def create_device(self, doc):
        node = child(doc, "device")
        username, password = text(node, "username"), text(node, "password")
        if not username or not password:
            return self.error(400, "Device username and password are required")
        device = Device(text(node, "uuid"), username, password)
        self.state.pending[device.id] = device
        self.xml("<device><id>%s</id></device>" % device.id)

    def user_devices(self, parts, doc):
        account = self.basic_account()
        if account is None:
            return
        if parts[3] != account.id:
            return self.error(403, "Not this user")
        if len(parts) == 5 and self.command == "POST":
            device_id = text(child(doc, "device"), "id")
            device = self.state.pending.pop(device_id, None)
            if device is None:
                return self.error(404, "Unknown device")
            # A device registered again under the same uuid replaces the old one.
            for old in [d for d in account.devices.values() if d.uuid == device.uuid]:
                del account.devices[old.id]
            account.devices[device.id] = device
            return self.xml("<device><id>%s</id></device>" % device.id, 201)
        if len(parts) == 6 and self.command == "GET":
            if parts[5] in account.devices:
                return self.xml("<device><id>%s</id></device>" % parts[5])
            return self.error(404, "Device not found")
        self.error(404, "Not found")

    def sync_begin(self, device, doc):
        account, _ = self.state.device(device.id)
        meta = child(child(doc, "sync"), "meta")
        fast = child(meta, "fast") is not None
        way = "fast"
        if fast:
            if device.anchor is None or text(meta, "anchor") != device.anchor:
                fast, way = False, "twoway"
        else:
            way = child(meta, "way").getAttribute("type")
        session = Session(account, device, fast, way)
        if not fast:
            session.previous = {luid: cid for cid, luid in device.luids.items()}
            device.luids.clear()
            device.known.clear()
        session_id = uuid.uuid4().hex
        self.state.sessions[session_id] = session
        url = "ws/rest/device/%s/sync/%s" % (device.id, session_id)
        self.xml('<sync><meta><id xmlns:xlink="http://www.w3.org/1999/xlink" xlink:href="%s"/>%s</meta></sync>'
                 % (url, "" if fast else "<slow/>"))

    def sync_put(self, session, doc):
        sync = child(doc, "sync")
        if sync.getAttribute("number") == "2":
            self.map_luids(session, sync)
        else:
            self.apply(session, sync)
            session.device.anchor = text(child(sync, "meta"), "anchor")
        self.xml("<sync><meta><ack/></meta></sync>")

    def apply(self, session, sync):
        account, device = session.account, session.device
        if session.way == "fromserver":
            return
        if session.way == "fromclient":
            for c in account.contacts.values():
                if not c["deleted"]:
                    c["deleted"], c["version"] = True, next(account.version)
        for m in children(sync, "modification"):
            kind, luid = m.getAttribute("type"), text(m, "luid")
            pim = child(m, "pim")
            contact = child(pim, "contact") if pim is not None else None
            xml = contact.toxml() if contact is not None else None
            if kind == "created" and xml:
                # A slow sync sends every contact as created: one under a luid the device had for
                # a live contact is that contact, its content replaced.
                cid = session.previous.get(luid)
                if cid is None or account.contacts[cid]["deleted"]:
                    cid = account.add_contact(xml)
                else:
                    account.contacts[cid].update(xml=xml, version=next(account.version))
                session.sent.add(cid)
            else:
                cid = next((k for k, v in device.luids.items() if v == luid), None)
                if cid is None:
                    continue
                c = account.contacts[cid]
                c["version"] = next(account.version)
                if kind == "deleted":
                    c["deleted"] = True
                    del device.luids[cid]
                    continue
                if xml:
                    c["xml"] = xml
            device.luids[cid] = luid
            device.known[cid] = account.contacts[cid]["version"]

    def sync_get(self, session):
        account, device = session.account, session.device
        out = []
        number = itertools.count(1)
        if session.way != "fromclient":
            for cid, c in account.contacts.items():
                if cid in session.sent:
                    continue
                if c["deleted"]:
                    if cid in device.luids:
                        out.append('<modification number="%d" type="deleted"><luid>%s</luid></modification>'
                                   % (next(number), escape(device.luids.pop(cid))))
                        device.known.pop(cid, None)
                elif cid not in device.luids:
                    n = next(number)
                    session.created[n] = cid
                    out.append('<modification number="%d" type="created"><pim xmlns="%s">%s</pim></modification>'
                               % (n, PIM_NS, c["xml"]))
                elif device.known.get(cid, 0) < c["version"]:
                    out.append('<modification number="%d" type="updated"><luid>%s</luid><pim xmlns="%s">%s</pim>'
                               '</modification>' % (next(number), escape(device.luids[cid]), PIM_NS, c["xml"]))
                    device.known[cid] = c["version"]
        self.xml("<sync>%s</sync>" % "".join(out))

    def map_luids(self, session, sync):
        account, device = session.account, session.device
        for m in children(sync, "map"):
            cid = session.created.get(int(text(m, "number")))
            if cid is not None:
                device.luids[cid] = text(m, "luid")
                device.known[cid] = account.contacts[cid]["version"]


def main(argv=None):
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8123)
    parser.add_argument("--user", action="append", default=[], help="NAME:PASSWORD, repeatable")
    parser.add_argument("--proxy-user", help="NAME:PASSWORD the proxy asks for (407)")
    args = parser.parse_args(argv)
    users = [u.split(":", 1) for u in args.user]
    Handler.state = State(users, args.proxy_user)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("sync_server: listening on 127.0.0.1:%d, accounts (user name / password): %s" % (
        args.port, ", ".join("%s / %s" % (u, p) for u, p in users)), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
