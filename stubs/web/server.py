#!/usr/bin/env python3
"""Web stand-in (not part of the product): one small HTTP(S) server on loopback that answers, from
the data files under data/, the remote services the programs call. Each printer folder under
data/printers/ is a device at that loopback address (port 80) serving its LEDM pages (slowly
when the folder holds a "delay" file). What the
report and result endpoints receive is appended, one JSON line per request, to received.jsonl in
$IXVEVO_STATE (default /tmp)."""
import http.server, json, os, socketserver, ssl, sys, threading, time, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, 'data')
STATE = os.environ.get('IXVEVO_STATE', '/tmp')
HTTP_PORT, HTTPS_PORT = 8080, 8443
ROUTES = []


def route(method, prefix):
    def add(fn):
        ROUTES.append((method, prefix.lower(), fn))
        return fn
    return add


def data_file(*parts):
    path = os.path.join(DATA, *parts)
    return path if os.path.isfile(path) else None


def record(req, **fields):
    fields.update(path=req.path, method=req.command, host=req.headers.get('Host'))
    with open(os.path.join(STATE, 'received.jsonl'), 'a') as f:
        f.write(json.dumps(fields) + '\n')


@route('GET', '/solutions/harvestertemplate')
def harvester_template(req, query, body):
    return req.send_file(data_file('harvestertemplate', query.get('product', '') + '.json'), 'application/json')


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, fmt, *args):
        sys.stderr.write('%s %s\n' % (self.server.server_address[0], fmt % args))

    def do_GET(self):
        self.dispatch()

    def do_POST(self):
        self.dispatch()

    def do_HEAD(self):
        self.dispatch()

    def dispatch(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict((k.lower(), v) for k, v in urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        address = self.server.server_address[0]
        if address != '127.0.0.1':
            # a printer: its LEDM pages, after the delay (seconds) in its folder's "delay" file
            delay = data_file('printers', address, 'delay')
            if delay:
                time.sleep(float(open(delay).read()))
            return self.send_file(data_file('printers', address, *url.path.strip('/').split('/')), 'text/xml')
        for method, prefix, fn in ROUTES:
            if method in (self.command, 'GET' if self.command == 'HEAD' else None) and url.path.lower().startswith(prefix):
                return fn(self, query, body)
        self.send(404, b'not found')

    def send(self, status, content, ctype='text/plain'):
        if isinstance(content, str):
            content = content.encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(content)))
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(content)

    def send_json(self, obj):
        self.send(200, json.dumps(obj), 'application/json; charset=utf-8')

    def send_file(self, path, ctype='application/octet-stream'):
        if not path:
            return self.send(404, b'not found')
        with open(path, 'rb') as f:
            self.send(200, f.read(), ctype)


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def serve(address, port, context=None):
    server = Server((address, port), Handler)
    if context:
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


def main():
    serve('127.0.0.1', HTTP_PORT)
    cert = os.path.join(STATE, 'web-cert.pem')
    if os.path.isfile(cert):
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, os.path.join(STATE, 'web-key.pem'))
        serve('127.0.0.1', HTTPS_PORT, context)
    printers = os.path.join(DATA, 'printers')
    for address in sorted(os.listdir(printers)) if os.path.isdir(printers) else []:
        serve(address, 80)
    print('web stand-in ready', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main()
