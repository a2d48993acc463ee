#!/usr/bin/env python3
# Test için snmpd "pass" betiği: "OID TÜR DEĞER" satırlarından (snmp-veri.txt) GET (-g) ve GETNEXT (-n)
# yanıtı verir. Kayıtlı alt ağacın dışına çıkan sonraki satır verilmez (snmpd sonraki kayda geçer).
import os, sys

def anahtar(oid):
    return [int(x) for x in oid.strip('.').split('.')]

def satirlar():
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'snmp-veri.txt')) as f:
        for s in f:
            s = s.strip()
            if s and not s.startswith('#'):
                oid, tur, deger = (s.split(None, 2) + [''])[:3]
                yield anahtar(oid), '.' + oid.strip('.'), tur, deger

kok, kip, istenen = sys.argv[1], sys.argv[2], anahtar(sys.argv[3])
kok = anahtar(kok)
for k, oid, tur, deger in sorted(satirlar()):
    if k[:len(kok)] != kok:
        continue
    if (kip == '-g' and k == istenen) or (kip == '-n' and k > istenen):
        print(oid, tur, deger, sep='\n')
        break
