#!/usr/bin/env python3
"""Stand-in for the tank controller's web interface (not the device's own code).

Serves GET and POST /status.xml on 127.0.0.1 as the shared DEVICE.md describes it, from a JSON
state file that is read on every request and written back when a POST sets an outlet:

    python3 stubs/tank_controller.py [--port N] [--user U --password P] STATE.json
"""
import argparse
import base64
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl
from xml.sax.saxutils import escape

STATES = ('AUTO', 'ON', 'OFF')
lock = threading.Lock()


def status_xml(state):
    probes = ''.join('<probe><name>%s</name><value>%r</value></probe>' % (escape(name), float(value))
                     for name, value in state['probes'].items())
    outlets = ''.join('<outlet><name>%s</name><state>%s</state></outlet>' % (escape(name), escape(value))
                      for name, value in state['outlets'].items())
    return '<status><probes>%s</probes><outlets>%s</outlets></status>' % (probes, outlets)


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def answer(self, code, body='', headers=()):
        data = body.encode('utf-8')
        self.send_response(code)
        for header in headers:
            self.send_header(*header)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if not self.server.credentials:
            return True
        expected = 'Basic ' + base64.b64encode(self.server.credentials.encode('utf-8')).decode('ascii')
        if self.headers.get('Authorization') == expected:
            return True
        self.answer(401, headers=[('WWW-Authenticate', 'Basic realm="tank controller"')])
        return False

    def do_GET(self):
        if self.path != '/status.xml':
            return self.answer(404)
        if self.authorized():
            with lock, open(self.server.state_file, encoding='utf-8') as f:
                self.answer(200, status_xml(json.load(f)))

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        if self.path != '/status.xml':
            return self.answer(404)
        if not self.authorized():
            return
        with lock:
            with open(self.server.state_file, encoding='utf-8') as f:
                state = json.load(f)
            for key, value in parse_qsl(body, keep_blank_values=True):
                name = key[:-len('_state')]
                if not key.endswith('_state') or name not in state['outlets'] or value not in STATES:
                    return self.answer(400)
                state['outlets'][name] = value
            with open(self.server.state_file, 'w', encoding='utf-8') as f:
                json.dump(state, f, indent=2, ensure_ascii=False)
        self.answer(200, status_xml(state))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8080)
    parser.add_argument('--user')
    parser.add_argument('--password')
    parser.add_argument('state_file')
    args = parser.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.state_file = args.state_file
    server.credentials = '%s:%s' % (args.user, args.password) if args.user and args.password else None
    print('tank controller stand-in on http://127.0.0.1:%d/status.xml' % args.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
