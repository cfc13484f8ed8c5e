"""Stand-in per l'installer di Jalleza AI (jalleza_install.py nel kit).

`install --payload <pacchetto> [--launch-file=<file>] [altre opzioni]`: installa per l'utente in
<LOCALAPPDATA, altrimenti ~/.local/share>/Jalleza AI/ un avvio (script di shell al posto
dell'applicazione) che a ogni avvio aggiunge una riga ad avviato.txt, registra gli argomenti in
install.log e, con --launch-file, scrive in quel file il path completo dell'avvio.
Codice d'uscita 0; diverso da 0 se l'installazione fallisce.
"""
import os
import sys

LAUNCHER = '#!/bin/sh\necho "avviato $(date)" >> "$(dirname "$0")/avviato.txt"\n'


def main(args):
    if len(args) < 3 or args[0] != 'install' or args[1] != '--payload':
        print('uso: jalleza_install.py install --payload <pacchetto> [opzioni]', file=sys.stderr)
        return 2
    base = os.environ.get('LOCALAPPDATA') or os.path.join(os.path.expanduser('~'), '.local', 'share')
    app = os.path.join(base, 'Jalleza AI')
    try:
        os.makedirs(app, exist_ok=True)
        launcher = os.path.join(app, 'jalleza-ai')
        with open(launcher, 'w') as f:
            f.write(LAUNCHER)
        os.chmod(launcher, 0o755)
        with open(os.path.join(app, 'install.log'), 'w', encoding='utf-8') as f:
            f.write(' '.join(args) + '\n')
        for a in args[3:]:
            if a.startswith('--launch-file='):
                with open(a[len('--launch-file='):], 'w', encoding='utf-8') as f:
                    f.write(launcher + '\n')
    except OSError as e:
        print('installazione fallita: %s' % e, file=sys.stderr)
        return 1
    return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))
