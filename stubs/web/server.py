#!/usr/bin/env python3
"""Web stand-in (not part of the product): one small HTTP(S) server on loopback that answers, from
the data files under data/, the remote services the programs call: http on 127.0.0.1:8080, https
on localhost:8443 with the test certificate that stubs/setup.sh makes. Each printer folder under
data/printers/ is a device at that loopback address (port 80) serving its LEDM pages (slowly
when the folder holds a "delay" file). What the
report and result endpoints receive is appended, one JSON line per request, to received.jsonl in
$IXVEVO_STATE (default /tmp)."""
import glob, hashlib, http.server, json, os, re, shutil, socketserver, ssl, subprocess, sys, tempfile, threading, time, urllib.parse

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


def state_file(*parts):
    # names are matched ignoring case, as the Windows servers do
    path = STATE
    for part in parts:
        names = os.listdir(path) if os.path.isdir(path) else []
        path = os.path.join(path, next((n for n in names if n.lower() == part.lower()), part))
    return path if os.path.isfile(path) else None


def load_json(*parts):
    path = data_file(*parts)
    if not path:
        return None
    with open(path) as f:
        return json.load(f)


def fault(origin, field, code, text):
    return {'FaultItemList': [{'Origin': origin, 'FieldName': field, 'ReturnCode': code, 'StatusText': text,
                               'AcceptedValues': '', 'ErrorType': 'Validation', 'DebugMessage': '', 'DebugStackTrace': ''}]}


def sign(source, target):
    certs = os.path.join(STATE, 'certs')
    subprocess.run(['osslsigncode', 'sign', '-certs', os.path.join(certs, 'sign.crt'), '-key', os.path.join(certs, 'sign.key'),
                    '-in', source, '-out', target], check=True, stdout=subprocess.DEVNULL)


def build_cabinets():
    """Each message's Detections.cab (its folder's files and, when it names one, its detection exe:
    the DetectionCheck stand-in) and Message.cab, made with gcab and signed, under $IXVEVO_STATE/web/sudf."""
    detect_exe = os.path.join(HERE, '..', '..', 'bin', 'DetectionCheck', 'DetectionCheck.exe')
    shutil.rmtree(os.path.join(STATE, 'web', 'sudf'), ignore_errors=True)
    lists = os.path.join(DATA, 'sudf', 'GetMessages')
    for name in sorted(os.listdir(lists)) if os.path.isdir(lists) else []:
        for message in load_json('sudf', 'GetMessages', name)['Messages']:
            if os.path.isdir(os.path.join(STATE, 'web', 'sudf', 'messages', message['Guid'])):
                continue  # listed for another product line too
            for cab in ('Detections', 'Message'):
                work = tempfile.mkdtemp()
                source = os.path.join(DATA, 'sudf', 'messages', message['Guid'], cab)
                files = [os.path.join(source, f) for f in sorted(os.listdir(source))] if os.path.isdir(source) else []
                if cab == 'Detections' and message.get('DetectExe'):
                    exe = os.path.join(work, message['DetectExe'])
                    sign(detect_exe, exe)
                    files.append(exe)
                if not files:
                    continue
                target = os.path.join(STATE, 'web', 'sudf', 'messages', message['Guid'])
                os.makedirs(target, exist_ok=True)
                subprocess.run(['gcab', '-c', '-n', os.path.join(work, cab + '.cab')] + files, check=True)
                sign(os.path.join(work, cab + '.cab'), os.path.join(target, cab + '.cab'))
                shutil.rmtree(work)


def build_updater_server():
    """The updater's server under $IXVEVO_STATE/web/SSF: SELRERIXConfig.cab (the signed
    HP.SSF.Config.dll that stubs/ConfigBuilder makes from data/ssf/config) and a cabinet for each
    folder named *.cab under data/ssf/cabs. A folder with install.reg or install.copy gets the
    installer stand-in (setup.exe); include.txt lines "<bin path>[ > <name>]" add built programs.
    Programs are signed, and so is every cabinet."""
    bin_dir = os.path.join(HERE, '..', '..', 'bin')
    target = os.path.join(STATE, 'web', 'SSF')
    shutil.rmtree(target, ignore_errors=True)
    os.makedirs(target)
    work = tempfile.mkdtemp()
    configs = sorted(glob.glob(os.path.join(DATA, 'ssf', 'config', '*.xml')))
    subprocess.run(['mono', os.path.join(bin_dir, 'ConfigBuilder', 'ConfigBuilder.exe'), work] + configs, check=True)
    os.makedirs(os.path.join(work, 'config'))
    sign(os.path.join(work, 'HP.SSF.Config.dll'), os.path.join(work, 'config', 'HP.SSF.Config.dll'))
    make_cab(os.path.join(work, 'config'), os.path.join(target, 'SELRERIXConfig.cab'))
    cabs = os.path.join(DATA, 'ssf', 'cabs')
    for folder in sorted(glob.glob(os.path.join(cabs, '**', '*.cab'), recursive=True)):
        content = os.path.join(work, os.path.relpath(folder, cabs))
        shutil.copytree(folder, content)
        for here, _, files in os.walk(content):
            if 'install.reg' in files or 'install.copy' in files:
                for program in ('setup.exe', 'RegImport.exe'):
                    shutil.copy(os.path.join(bin_dir, 'Installer', program), here)
            if 'include.txt' in files:
                for line in open(os.path.join(here, 'include.txt')).read().splitlines():
                    source, _, name = (part.strip() for part in line.partition('>'))
                    shutil.copy(os.path.join(bin_dir, source), os.path.join(here, name or os.path.basename(source)))
                os.remove(os.path.join(here, 'include.txt'))
            for name in os.listdir(here):
                if name.endswith(('.exe', '.dll')):
                    os.rename(os.path.join(here, name), os.path.join(here, name + '.unsigned'))
                    sign(os.path.join(here, name + '.unsigned'), os.path.join(here, name))
                    os.remove(os.path.join(here, name + '.unsigned'))
        cab = os.path.join(target, os.path.relpath(folder, cabs))
        os.makedirs(os.path.dirname(cab), exist_ok=True)
        make_cab(content, cab)
    shutil.rmtree(work)


def build_softpaqs():
    """Each folder under data/softpaq is a softpaq, $IXVEVO_STATE/web/pub/softpaq/<folder>/<folder>.exe: the
    installer stand-in with, after it, the cabinet of the folder's files, its Setup.exe (the
    installer again) and RegImport.exe, all signed."""
    bin_dir = os.path.join(HERE, '..', '..', 'bin', 'Installer')
    target = os.path.join(STATE, 'web', 'pub', 'softpaq')
    shutil.rmtree(target, ignore_errors=True)
    for folder in sorted(glob.glob(os.path.join(DATA, 'softpaq', '*', ''))):
        work = tempfile.mkdtemp()
        content = os.path.join(work, 'content')
        shutil.copytree(folder, content)
        sign(os.path.join(bin_dir, 'setup.exe'), os.path.join(content, 'Setup.exe'))
        sign(os.path.join(bin_dir, 'RegImport.exe'), os.path.join(content, 'RegImport.exe'))
        make_cab(content, os.path.join(work, 'package.cab'))
        with open(os.path.join(work, 'softpaq.exe'), 'wb') as softpaq:
            for part in (os.path.join(bin_dir, 'setup.exe'), os.path.join(work, 'package.cab')):
                softpaq.write(open(part, 'rb').read())
        name = os.path.basename(folder.rstrip('/'))
        os.makedirs(os.path.join(target, name))
        sign(os.path.join(work, 'softpaq.exe'), os.path.join(target, name, name + '.exe'))
        shutil.rmtree(work)


def make_cab(folder, cab):
    files = sorted(os.path.relpath(os.path.join(here, name), folder) for here, _, names in os.walk(folder) for name in names)
    subprocess.run(['gcab', '-c', cab + '.unsigned'] + files, cwd=folder, check=True)
    sign(cab + '.unsigned', cab)
    os.remove(cab + '.unsigned')


def record(req, **fields):
    fields.update(path=req.path, method=req.command, host=req.headers.get('Host'))
    with open(os.path.join(STATE, 'received.jsonl'), 'a') as f:
        f.write(json.dumps(fields) + '\n')


@route('POST', '/GetUpdatesBySysId')
def get_updates(req, query, body):
    # the updates of the system id, for the request's OS (an update lists the OS filters it is for)
    request = json.loads(body or b'{}')
    data = load_json('sudf', 'GetUpdatesBySysId', (request.get('SysId') or '') + '.json')
    if data is None:
        return req.send_json(fault('GetUpdatesBySysId', 'SysId', '1002', 'No updates for this system id'))
    data['Updates'] = [dict((k, v) for k, v in u.items() if k != 'OS') for u in data.get('Updates', [])
                       if request.get('OS') in u.get('OS', [request.get('OS')])]
    req.send_json(dict(data, FaultItemList=[]))


@route('POST', '/GetMessages')
def get_messages(req, query, body):
    request = json.loads(body or b'{}')
    data = load_json('sudf', 'GetMessages', (request.get('PL') or '') + '.json')
    if data is None:
        return req.send_json(fault('GetMessages', 'PL', '1003', 'No messages for this product line'))
    req.send_json(dict(data, FaultItemList=[]))


@route('GET', '/helpandsupport/')
@route('GET', '/SSF/report.html')
def report(req, query, body):
    record(req, query=query)
    req.send(200, b'ok')


@route('GET', '/cache')
def session_cache(req, query, body):
    # what the web page cached for its session token: the signed-in customer and its data
    data = load_json('profile', 'cache', query.get('cachetoken', '') + '.json')
    req.send_json(data or fault('SessionCache', 'CacheToken', 'InvalidToken', 'The session has expired'))


@route('GET', '/profile')
def profile(req, query, body):
    customer = re.search(r'CustomerId="([^"]*)"', req.headers.get('Authorization') or '')
    data = customer and load_json('profile', 'profile', customer.group(1) + '.json')
    req.send_json(data or fault('Profile', 'CustomerId', 'NotSignedIn', 'Unknown customer or session'))


@route('POST', '/GetAllDeviceInfo')
def all_device_info(req, query, body):
    customer = (json.loads(body or b'{}').get('Credentials') or {}).get('CustomerId') or ''
    data = load_json('profile', 'GetAllDeviceInfo', customer + '.json')
    req.send_json(dict(data, FaultItemList=[]) if data else fault('GetAllDeviceInfo', 'CustomerId', 'NotSignedIn', 'Unknown customer'))


@route('POST', '/renrotor/')
def renrotor_result(req, query, body):
    # the receiving end of the link handler's results
    record(req, query=query, body=json.loads(body or b'null'))
    req.send(200, b'ok')


@route('GET', '/SSF/md5')
def md5_service(req, query, body):
    # the checksum of a softpaq and the server it is downloaded from (this one)
    softpaq = state_file('web', 'pub', 'softpaq', query.get('id', ''), query.get('id', '') + '.exe')
    md5 = hashlib.md5(open(softpaq, 'rb').read()).hexdigest() if softpaq else None
    req.send_json({'Id': query.get('id'), 'Md5': md5, 'UrlPrefix': 'http://127.0.0.1:%d' % HTTP_PORT})


@route('GET', '/sudf/')
@route('GET', '/SSF/')
@route('GET', '/pub/softpaq/')
def built_files(req, query, body):
    # what the stand-in built and signed at start under $IXVEVO_STATE/web: the messages' cabinets
    # (build_cabinets), the updater's server (build_updater_server) and the softpaqs (build_softpaqs)
    req.send_file(state_file('web', *urllib.parse.urlsplit(req.path).path.strip('/').split('/')))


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
    build_cabinets()
    build_updater_server()
    build_softpaqs()
    serve('127.0.0.1', HTTP_PORT)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, 'certs', 'web.crt'), os.path.join(STATE, 'certs', 'web.key'))
    serve('127.0.0.1', HTTPS_PORT, context)
    printers = os.path.join(DATA, 'printers')
    for address in sorted(os.listdir(printers)) if os.path.isdir(printers) else []:
        serve(address, 80)
    print('web stand-in ready', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main()
