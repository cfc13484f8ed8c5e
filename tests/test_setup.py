"""Un test per job del setup (../shared/PLAN.md): pacchetti fatti con stubs/pack.py dal
JallezaSetup.exe compilato e avviati con mono come fa un utente, sotto xvfb-run."""
import io
import os
import shutil
import subprocess
import sys
import tempfile
import time
import zipfile

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SETUP = os.path.join(ROOT, 'src', 'setup-wpf', 'bin', 'Release', 'net48', 'JallezaSetup.exe')
sys.path.insert(0, os.path.join(ROOT, 'stubs'))
import pack  # noqa: E402

NOBODY = 65534


@pytest.fixture(scope='session')
def public():
    """Cartella che anche l'utente non privilegiato può leggere."""
    path = tempfile.mkdtemp(prefix='jalleza-test-')
    os.chmod(path, 0o755)
    yield path
    shutil.rmtree(path, ignore_errors=True)


@pytest.fixture(scope='session')
def package(public):
    path = os.path.join(public, 'JallezaSetup-test.exe')
    subprocess.run([sys.executable, os.path.join(ROOT, 'stubs', 'pack.py'), SETUP, path], check=True)
    return path


def user(base):
    """Ambiente di un utente con HOME, LOCALAPPDATA e TMPDIR propri sotto `base`."""
    tmp = os.path.join(base, 'tmp')
    os.makedirs(tmp)
    env = dict(os.environ, HOME=base, LOCALAPPDATA=os.path.join(base, 'local'), TMPDIR=tmp,
               PATH=os.path.join(ROOT, 'stubs', 'bin') + os.pathsep + os.environ['PATH'])
    return env, tmp, os.path.join(base, 'local', 'Jalleza AI')


def run(args, env, prefix=()):
    return subprocess.run(list(prefix) + ['mono'] + args, env=env, capture_output=True, timeout=60).returncode


def read(path):
    with open(path, encoding='utf-8') as f:
        return f.read()


def started(app, seconds=10):
    """Vero se l'avvio installato scrive avviato.txt entro `seconds`."""
    end = time.time() + seconds
    while time.time() < end:
        if os.path.exists(os.path.join(app, 'avviato.txt')):
            return True
        time.sleep(0.2)
    return False


def answer_dialog(proc):
    """Risponde con Invio alla finestra «Jalleza AI» e restituisce il codice d'uscita del setup."""
    try:
        found = subprocess.run(['xdotool', 'search', '--sync', '--name', '^Jalleza AI$'],
                               capture_output=True, text=True, timeout=30)
        window = found.stdout.split()[0]
        for _ in range(30):
            subprocess.run(['xdotool', 'windowfocus', '--sync', window, 'key', 'Return'],
                           capture_output=True, timeout=10)
            try:
                return proc.wait(timeout=1)
            except subprocess.TimeoutExpired:
                pass
        return None
    finally:
        proc.kill()


def test_interactive_install(package, tmp_path):
    env, tmp, app = user(str(tmp_path))
    assert run([package], env) == 0
    expected = 'install --payload %s --launch-file=%s' % (package, os.path.join(tmp, 'jalleza-setup-'))
    assert read(os.path.join(app, 'install.log')).startswith(expected)
    assert started(app)
    assert os.listdir(tmp) == []


def test_silent_install_as_unprivileged_user(package, public):
    base = tempfile.mkdtemp(dir=public)
    env, tmp, app = user(base)
    env['PATH'] = os.environ['PATH']  # niente explorer.exe: senza elevazione l'avvio è diretto
    for path in (base, tmp):
        os.chown(path, NOBODY, NOBODY)
    prefix = ('setpriv', '--reuid=%d' % NOBODY, '--regid=%d' % NOBODY, '--clear-groups', 'xvfb-run', '-a')
    assert run([package, '--silent', '--lang=it'], env, prefix) == 0
    assert read(os.path.join(app, 'install.log')).split()[-2:] == ['--silent', '--lang=it']
    assert started(app)


def test_installer_failure_is_returned(package, tmp_path):
    env, tmp, app = user(str(tmp_path))
    open(env['LOCALAPPDATA'], 'w').close()
    assert run([package], env) == 1
    assert not os.path.exists(app)
    assert os.listdir(tmp) == []


def test_elevated_child_only_writes_launch_file(package, tmp_path):
    env, tmp, app = user(str(tmp_path))
    launch = str(tmp_path / 'avvio.txt')
    assert run([SETUP, '--elevated', '--source=' + package, '--launch-file=' + launch], env) == 0
    assert read(launch).strip() == os.path.join(app, 'jalleza-ai')
    log = read(os.path.join(app, 'install.log'))
    assert log == 'install --payload %s --elevated --launch-file=%s\n' % (package, launch)
    assert not started(app, 2)


def test_damaged_packages(package, tmp_path):
    with open(package, 'rb') as f:
        data = f.read()
    truncated = str(tmp_path / 'truncated.exe')
    with open(truncated, 'wb') as f:
        f.write(data[:-1000])
    kit = io.BytesIO()
    with zipfile.ZipFile(kit, 'w') as z:
        z.writestr('../outside.txt', 'zip-slip')
        z.writestr('jalleza_install.py', '')
    slip = str(tmp_path / 'slip.exe')
    pack.write_package(SETUP, slip, kit.getvalue())

    for bad in (truncated, slip):
        env, tmp, app = user(str(tmp_path / os.path.basename(bad)[:-4]))
        proc = subprocess.Popen(['mono', bad], env=env, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        assert answer_dialog(proc) == 1, bad
        assert os.listdir(tmp) == [], bad
        assert not os.path.exists(app), bad
