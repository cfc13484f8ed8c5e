"""Stand-in per il passo di packaging di Jalleza AI.

`python3 stubs/pack.py <JallezaSetup.exe> <pacchetto.exe>`: compila con mcs gli stand-in
pythonw.exe ed explorer.exe in stubs/bin/, comprime stubs/kit più pythonw.exe (come
runtime/pythonw.exe) e scrive `setup exe | kit | helper | trailer`.
"""
import io
import os
import struct
import subprocess
import sys
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
BIN = os.path.join(HERE, 'bin')
MAGIC = b'JALLEZA.SFX.0001'


def build():
    os.makedirs(BIN, exist_ok=True)
    for name in ('pythonw', 'explorer'):
        subprocess.run(['mcs', '-nologo', '-out:' + os.path.join(BIN, name + '.exe'),
                        os.path.join(HERE, name + '.cs')], check=True)


def kit_bytes():
    kit = os.path.join(HERE, 'kit')
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
        for root, dirs, files in os.walk(kit):
            for name in files:
                path = os.path.join(root, name)
                z.write(path, os.path.relpath(path, kit).replace(os.sep, '/'))
        z.write(os.path.join(BIN, 'pythonw.exe'), 'runtime/pythonw.exe')
    return buf.getvalue()


def write_package(setup_exe, package, kit):
    """Pacchetto da un kit qualsiasi: il trailer è magic, kitOff, kitLen, helperOff, helperLen (Int64 LE)."""
    with open(setup_exe, 'rb') as f:
        exe = f.read()
    helper = b'jalleza-helper'  # JallezaSetup ne controlla solo i limiti
    trailer = MAGIC + struct.pack('<4q', len(exe), len(kit), len(exe) + len(kit), len(helper))
    with open(package, 'wb') as f:
        f.write(exe + kit + helper + trailer)


if __name__ == '__main__':
    if len(sys.argv) != 3:
        sys.exit('uso: pack.py <JallezaSetup.exe> <pacchetto.exe>')
    build()
    write_package(sys.argv[1], sys.argv[2], kit_bytes())
