#!/usr/bin/env python3
# vCenter stand-in (test ve deneme için; README'de adı geçer): 127.0.0.1 üzerinde HTTPS, envanteri envanter.json'dan.
# VmwareScanService'in çağırdıkları: REST POST /api/session (Basic), GET /api/vcenter/host, /api/vcenter/vm[?hosts=],
# /api/vcenter/vm/{vm}/guest/identity; SOAP /sdk RetrieveServiceContent, Login, RetrieveProperties (istenen türler ve
# pathSet alanları). Yanlış kullanıcı/parola ve oturumsuz istekler reddedilir.
# Kullanım: vcenter.py PORT SERTIFIKA ANAHTAR [ENVANTER]
import base64, json, os, secrets, ssl, sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs
from xml.sax.saxutils import escape

ENVANTER = json.load(open(sys.argv[4] if len(sys.argv) > 4 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'envanter.json')))
OTURUMLAR = set()

def host_ozellik(h):
    return {'name': h['ad'], 'summary.hardware.model': h['model'], 'summary.hardware.vendor': h['uretici'],
            'summary.hardware.memorySize': h['bellekMB'] * 1024 * 1024, 'summary.hardware.numCpuCores': h['cekirdek'],
            'config.product.fullName': h['urun'], 'config.product.version': h['urun'].split()[2],
            'summary.runtime.connectionState': h['baglanti'].lower(), 'summary.runtime.powerState': 'poweredOn' if h['guc'] == 'POWERED_ON' else 'poweredOff'}

def vm_ozellik(v):
    return {'name': v['ad'], 'summary.config.guestFullName': v['os'], 'summary.config.numCpu': v['cpu'],
            'summary.config.memorySizeMB': v['bellekMB'], 'summary.config.uuid': v['uuid'],
            'summary.runtime.powerState': 'poweredOn' if v['guc'] == 'POWERED_ON' else 'poweredOff',
            'runtime.host': v['host'], 'guest.ipAddress': v['ip'], 'guest.toolsStatus': v['araclar']}

NESNELER = {'HostSystem': [(h['id'], host_ozellik(h)) for h in ENVANTER['hostlar']],
            'VirtualMachine': [(v['id'], vm_ozellik(v)) for v in ENVANTER['vmler']]}

def soap(govde):
    return ('<?xml version="1.0" encoding="UTF-8"?><soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/" '
            'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"><soapenv:Body>' + govde + '</soapenv:Body></soapenv:Envelope>')

def hata(ad, mesaj):
    return soap(f'<soapenv:Fault><faultcode>ServerFaultCode</faultcode><faultstring>{escape(mesaj)}</faultstring>'
                f'<detail><{ad}Fault xmlns="urn:vim25" xsi:type="{ad}"/></detail></soapenv:Fault>')

class Isleyici(BaseHTTPRequestHandler):
    def yanit(self, kod, govde, tur='application/json', basliklar=()):
        veri = (govde if isinstance(govde, str) else json.dumps(govde)).encode()
        self.send_response(kod)
        self.send_header('Content-Type', tur)
        self.send_header('Content-Length', str(len(veri)))
        for k, v in basliklar:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(veri)

    def do_POST(self):
        govde = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode()
        if self.path == '/api/session':
            try:
                kullanici, parola = base64.b64decode(self.headers.get('Authorization', '')[6:]).decode().split(':', 1)
            except Exception:
                kullanici, parola = '', None
            if ENVANTER['kullanicilar'].get(kullanici) != parola or parola is None:
                return self.yanit(401, {'error_type': 'UNAUTHENTICATED'})
            anahtar = secrets.token_hex(16)
            OTURUMLAR.add(anahtar)
            return self.yanit(201, json.dumps(anahtar))
        if self.path == '/sdk':
            return self.sdk(ET.fromstring(govde).find('.//{http://schemas.xmlsoap.org/soap/envelope/}Body')[0])
        self.yanit(404, {'error_type': 'NOT_FOUND'})

    def sdk(self, istek):
        ad = istek.tag.split('}')[-1]
        metin = lambda e: (istek.findtext('{urn:vim25}' + e) or '')
        cerez = next((c.split('=', 1)[1] for c in self.headers.get('Cookie', '').split('; ') if c.startswith('vmware_soap_session=')), '')
        if ad == 'RetrieveServiceContent':
            return self.yanit(200, soap('<RetrieveServiceContentResponse xmlns="urn:vim25"><returnval>'
                '<rootFolder type="Folder">group-d1</rootFolder><propertyCollector type="PropertyCollector">propertyCollector</propertyCollector>'
                '<sessionManager type="SessionManager">SessionManager</sessionManager><about><fullName>MK vCenter stand-in</fullName></about>'
                '</returnval></RetrieveServiceContentResponse>'), 'text/xml')
        if ad == 'Login':
            if ENVANTER['kullanicilar'].get(metin('userName')) != metin('password'):
                return self.yanit(500, hata('InvalidLogin', 'Cannot complete login due to an incorrect user name or password.'), 'text/xml')
            anahtar = secrets.token_hex(16)
            OTURUMLAR.add(anahtar)
            return self.yanit(200, soap(f'<LoginResponse xmlns="urn:vim25"><returnval><key>{anahtar}</key>'
                f'<userName>{escape(metin("userName"))}</userName></returnval></LoginResponse>'), 'text/xml',
                [('Set-Cookie', f'vmware_soap_session={anahtar}; Path=/; HttpOnly; Secure')])
        if cerez not in OTURUMLAR:
            return self.yanit(500, hata('NotAuthenticated', 'The session is not authenticated.'), 'text/xml')
        if ad == 'RetrieveProperties':
            donen = ''
            istenen = {ps.findtext('{urn:vim25}type'): [p.text for p in ps.findall('{urn:vim25}pathSet')]
                       for ps in istek.iter('{urn:vim25}propSet')}
            # Gezinme sırası: önce hostlar, sonra üzerlerindeki VM'ler.
            for tur, nesneler in NESNELER.items():
                for moref, ozellik in (nesneler if tur in istenen else []):
                    donen += f'<returnval><obj type="{tur}">{moref}</obj>' + ''.join(
                        f'<propSet><name>{y}</name><val>{escape(str(ozellik[y]))}</val></propSet>' for y in istenen[tur] if y in ozellik) + '</returnval>'
            return self.yanit(200, soap(f'<RetrievePropertiesResponse xmlns="urn:vim25">{donen}</RetrievePropertiesResponse>'), 'text/xml')
        self.yanit(500, hata('MethodNotFound', ad), 'text/xml')

    def do_GET(self):
        if self.headers.get('vmware-api-session-id') not in OTURUMLAR:
            return self.yanit(401, {'error_type': 'UNAUTHENTICATED'})
        u = urlparse(self.path)
        parca = u.path.strip('/').split('/')
        if u.path == '/api/vcenter/host':
            return self.yanit(200, [{'host': h['id'], 'name': h['ad'], 'connection_state': h['baglanti'], 'power_state': h['guc']}
                                    for h in ENVANTER['hostlar']])
        if u.path == '/api/vcenter/vm':
            hostlar = parse_qs(u.query).get('hosts')
            return self.yanit(200, [{'vm': v['id'], 'name': v['ad'], 'power_state': v['guc'], 'cpu_count': v['cpu'], 'memory_size_MiB': v['bellekMB']}
                                    for v in ENVANTER['vmler'] if not hostlar or v['host'] in hostlar])
        if parca[:3] == ['api', 'vcenter', 'vm'] and parca[4:] == ['guest', 'identity']:
            v = next((v for v in ENVANTER['vmler'] if v['id'] == parca[3]), None)
            if v is None:
                return self.yanit(404, {'error_type': 'NOT_FOUND'})
            if v['guc'] != 'POWERED_ON' or v['araclar'] != 'toolsOk':
                return self.yanit(503, {'error_type': 'SERVICE_UNAVAILABLE'})
            return self.yanit(200, {'name': v['os'], 'ip_address': v['ip'], 'host_name': v['ad'], 'full_name': {'default_message': v['os']}})
        self.yanit(404, {'error_type': 'NOT_FOUND'})

    def log_message(self, *a):
        pass

sunucu = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Isleyici)
baglam = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
baglam.load_cert_chain(sys.argv[2], sys.argv[3])
sunucu.socket = baglam.wrap_socket(sunucu.socket, server_side=True)
sunucu.serve_forever()
