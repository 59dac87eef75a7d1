#!/usr/bin/env python3
# Part of the stand-in install (stubs/dualshield), not of the product: the authentication server's ping. An HTTPS GET
# of /appsso/ping (/sso/ping past version 5.99) on the port of conf/server.xml's SSO connector, on every address,
# answers 200, anything else 404, with setup.sh's self-signed certificate. tomcat8.exe starts it beside the service's
# process (tomcat8), and it ends when that process ends: it answers while the DualShield service runs.
import http.server, os, ssl, threading, time, xml.etree.ElementTree as ET

conf = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'conf')
port = int(ET.parse(os.path.join(conf, 'server.xml')).find(".//Service[@name='SSO']/Connector").get('port'))


class Ping(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200 if self.path in ('/appsso/ping', '/sso/ping') else 404)
        self.end_headers()

    def log_message(self, *args):
        pass


for attempt in range(20):  # the ping of the service's last run may still be ending
    try:
        server = http.server.ThreadingHTTPServer(('', port), Ping)
        break
    except OSError:
        time.sleep(0.5)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(conf, 'ping.crt'), os.path.join(conf, 'ping.key'))
server.socket = context.wrap_socket(server.socket, server_side=True)
threading.Thread(target=server.serve_forever, daemon=True).start()
parent = os.getppid()
while os.getppid() == parent:
    time.sleep(0.5)
