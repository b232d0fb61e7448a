#!/usr/bin/env python3
"""Stand-in for the update web service (Updates.asmx), which can't be had here.

Usage: python3 stubs/updateserver.py PORT   (listens on 127.0.0.1:PORT until stopped)

- POST: the SOAP 1.1 CheckForUpdates call of the updater's web service client. It looks the request's
  product, currentVersion and language up in updates.xml beside this file and answers with that
  record's DownloadLink, InfoLink, FileHashCode and NextVersion, or with no result when none matches.
  A download link that starts with / gets this server's address.
- GET /installers/NAME: the files in installers/ beside this file, which the records' links name.
"""
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from xml.sax.saxutils import escape

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
SERVICE = "http://localhost/SOLVOFENUpdater"
FIELDS = ("DownloadLink", "InfoLink", "FileHashCode", "NextVersion")
HERE = os.path.dirname(os.path.abspath(__file__))


def find_update(product, version, language):
    for record in ET.parse(os.path.join(HERE, "updates.xml")).getroot():
        if (record.get("product"), record.get("currentVersion"), record.get("language")) == (product, version, language):
            return record
    return None


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        call = ET.fromstring(body).find("{%s}Body/{%s}CheckForUpdates" % (SOAP, SERVICE))
        if call is None:
            self.reply(400, "text/plain", b"only CheckForUpdates is served")
            return
        args = {child.tag.split("}")[1]: child.text for child in call}
        record = find_update(args.get("product"), args.get("currentVersion"), args.get("language"))
        result = ""
        if record is not None:
            values = [(field, record.get(field, "")) for field in FIELDS]
            host, port = self.server.server_address
            values = [(f, "http://%s:%d%s" % (host, port, v) if v.startswith("/") else v) for f, v in values]
            result = "<CheckForUpdatesResult>%s</CheckForUpdatesResult>" % "".join(
                "<%s>%s</%s>" % (f, escape(v), f) for f, v in values if v)
        envelope = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>'
                    '<CheckForUpdatesResponse xmlns="%s">%s</CheckForUpdatesResponse></soap:Body></soap:Envelope>'
                    % (SOAP, SERVICE, result))
        self.reply(200, "text/xml; charset=utf-8", envelope.encode("utf-8"))

    def do_GET(self):
        path = os.path.join(HERE, "installers", os.path.basename(self.path))
        if not self.path.startswith("/installers/") or not os.path.isfile(path):
            self.reply(404, "text/plain", b"not found")
            return
        with open(path, "rb") as f:
            self.reply(200, "application/octet-stream", f.read())

    def reply(self, code, content_type, data):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
