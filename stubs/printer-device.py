#!/usr/bin/env python3
# Stand-in for the pattern form printer's device (a network printer), for QoS runs: it takes raw print jobs on
# port 9100 of ADDRESS, as CUPS's socket:// backend sends them, and shows its status and supply levels on its web
# page (port 80). Each job printed uses up toner.
# Usage: python3 stubs/printer-device.py [ADDRESS]      (then: lpadmin -p Pattern -v socket://ADDRESS:9100 -E)
import http.server
import socketserver
import sys
import threading

ADDRESS = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
levels = {"Toner": 80, "Imaging Unit": 65, "Maintenance Kit": 90}
jobs = [0]


class Job(socketserver.StreamRequestHandler):
    def handle(self):
        if self.rfile.read():
            jobs[0] += 1
            levels["Toner"] = max(0, levels["Toner"] - 1)


class WebPage(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        status = "Ready" if levels["Toner"] > 0 else "Toner empty"
        body = ("Status: %s\nJobs: %d\n" % (status, jobs[0]) + "".join("%s: ~%d%%\n" % item for item in levels.items())).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


socketserver.ThreadingTCPServer.allow_reuse_address = True
raw = socketserver.ThreadingTCPServer((ADDRESS, 9100), Job)
threading.Thread(target=raw.serve_forever, daemon=True).start()
http.server.ThreadingHTTPServer.allow_reuse_address = True
http.server.ThreadingHTTPServer((ADDRESS, 80), WebPage).serve_forever()
