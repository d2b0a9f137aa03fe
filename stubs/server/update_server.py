#!/usr/bin/env python3
"""Stand-in for the update server https://remotedesk-updates.example, reached through the updater's
own proxy setting (proxyMode "manual", proxyServer 127.0.0.1:PORT).

It answers CONNECT remotedesk-updates.example:443, serves TLS for that name with the stand-in CA's
certificate (stubs/out/keys, made by stubs/publisher/publish.sh) and serves one release folder made
by the stand-in publisher. The manifest is computed from the folder's files when the server starts;
the download is read at each request.
    python3 update_server.py RELEASE_FOLDER PORT
"""
import base64, hashlib, json, os, re, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HOST = 'remotedesk-updates.example'
folder, port = sys.argv[1], int(sys.argv[2])
keys = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'out', 'keys')
setup = os.path.join(folder, 'RemoteDeskCppSetup.exe')
with open(setup, 'rb') as f:
    package = f.read()
with open(os.path.join(folder, 'release.json'), encoding='utf-8') as f:
    authorization = f.read()
with open(os.path.join(folder, 'notes.txt'), encoding='utf-8') as f:
    notes = f.read()
version = json.loads(base64.b64decode(json.loads(authorization)['payload']))['version']
sha256, size = hashlib.sha256(package).hexdigest(), len(package)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(os.path.join(keys, 'server.pem'), os.path.join(keys, 'server.key'))


def build(value):
    match = re.fullmatch(r'B([0-9]{1,8})', value.strip().upper())
    return int(match.group(1)) if match else 0


class Api(BaseHTTPRequestHandler):
    """The API, spoken inside the TLS tunnel."""
    protocol_version = 'HTTP/1.1'

    def send(self, status, body, kind='application/json'):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if not re.fullmatch(r'Bearer .{16,}', self.headers.get('Authorization', '')):
            return self.send(401, b'{"error":"unauthorized"}')
        if url.path == '/api/devices/managed':
            # The licence probe is a licence server: its stand-in always refuses.
            return self.send(402, b'{"error":"payment required"}')
        route = re.fullmatch(r'/api/(updates|host-updates)/(latest|(B[0-9]+)/download)', url.path)
        if not route:
            return self.send(404, b'{"error":"not found"}')
        if route.group(3):
            if route.group(3) != version:
                return self.send(404, b'{"error":"not found"}')
            with open(setup, 'rb') as f:
                return self.send(200, f.read(), 'application/octet-stream')
        current = parse_qs(url.query).get('current', [''])[0]
        self.send(200, json.dumps({
            'available': build(version) > build(current), 'version': version, 'sha256': sha256,
            'sizeBytes': size, 'notes': notes, 'downloadUrl': '/api/%s/%s/download' % (route.group(1), version),
            'authorization': authorization, 'sessionActive': False}).encode())


class Proxy(BaseHTTPRequestHandler):
    """The proxy side: only a tunnel to the update server's name is opened."""

    def do_CONNECT(self):
        if self.path != HOST + ':443':
            self.send_error(403)
            return
        self.send_response(200, 'Connection established')
        self.end_headers()
        try:
            Api(tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (ssl.SSLError, OSError) as error:
            self.log_message('TLS: %s', error)
        self.close_connection = True


server = ThreadingHTTPServer(('127.0.0.1', port), Proxy)
print('listening on 127.0.0.1:%d' % port, flush=True)
server.serve_forever()
