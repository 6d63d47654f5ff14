#!/usr/bin/python3
"""Stand-in d'un hôte Windows distant, pour essayer et tester windows-client sur cette machine.

Ce n'est pas Windows : un petit serveur WinRM (SOAP sur HTTP/HTTPS, sign-in Basic seulement,
Negotiate n'est pas reconstruit) et OpenSSH (exec et SFTP, via asyncssh) qui exécutent les
commandes reçues avec le vrai PowerShell (pwsh de stubs/.tools, installé par stubs/setup.sh).
Les chemins Windows vivent sous --root : C:\\in\\a.txt est ROOT/C:/in/a.txt, \\\\srv\\share\\x est
ROOT/srv/share/x. N'écoute que sur 127.0.0.1 ; tourne jusqu'à ce qu'on le tue.

  stubs/windows-host.py --root DIR --user NOM --password SECRET [--authorized-key CLE.pub]
                        [--winrm-port N] [--winrm-https-port N] [--ssh-port N]
"""
import argparse
import asyncio
import base64
import datetime
import http.server
import os
import re
import ssl
import subprocess
import tempfile
import threading
import uuid
import xml.etree.ElementTree as ET

import asyncssh
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.x509.oid import NameOID

HERE = os.path.dirname(os.path.abspath(__file__))
PWSH = os.path.join(HERE, ".tools", "pwsh")
SHELLS = {"powershell", "powershell.exe", "pwsh", "pwsh.exe"}

NS = {
    "s": "http://www.w3.org/2003/05/soap-envelope",
    "a": "http://schemas.xmlsoap.org/ws/2004/08/addressing",
    "w": "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd",
    "rsp": "http://schemas.microsoft.com/wbem/wsman/1/windows/shell",
}
DONE = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/CommandState/Done"
RUNNING = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/CommandState/Running"
OPERATION_TIMEOUT_FAULT = "2150858793"

args = None


def map_path(path):
    """Chemin Windows (C:\\..., \\\\srv\\share\\...) -> chemin sous --root."""
    if path.startswith("\\\\"):
        parts = path[2:].split("\\")
    elif re.match(r"^[A-Za-z]:[\\/]", path):
        parts = re.split(r"[\\/]", path)
    else:
        return path
    return os.path.join(args.root, *[p for p in parts if p])


def map_embedded_paths(script):
    """Les chemins que le client embarque (base64 UTF-16 LE) sont remplacés par leur équivalent sous --root."""
    def replace(match):
        path = base64.b64decode(match.group(1)).decode("utf-16-le")
        return "FromBase64String('%s')" % base64.b64encode(map_path(path).encode("utf-16-le")).decode()
    return re.sub(r"FromBase64String\('([A-Za-z0-9+/=]*)'\)", replace, script)


def build_argv(executable, arguments):
    """Ligne de commande du client -> argv pour pwsh de Linux."""
    if os.path.basename(executable).lower() not in SHELLS:
        return [executable] + arguments
    argv = [PWSH] + arguments
    for i, value in enumerate(argv[:-1]):
        if value.lower() in ("-encodedcommand", "-e", "-ec"):
            script = base64.b64decode(argv[i + 1]).decode("utf-16-le")
            argv[i + 1] = base64.b64encode(map_embedded_paths(script).encode("utf-16-le")).decode()
    return argv


# --------------------------------------------------------------------------- WinRM

class Command:
    """Processus lancé par rsp:Command : sorties accumulées jusqu'au prochain Receive."""

    def __init__(self, argv):
        self.process = subprocess.Popen(argv, cwd=args.root, stdin=subprocess.PIPE,
                                        stdout=subprocess.PIPE, stderr=subprocess.PIPE)
        self.condition = threading.Condition()
        self.chunks = []
        self.open_streams = 2
        threading.Thread(target=self.pump, args=(self.process.stdout, "stdout"), daemon=True).start()
        threading.Thread(target=self.pump, args=(self.process.stderr, "stderr"), daemon=True).start()

    def pump(self, stream, name):
        while True:
            data = stream.read1(65536)
            with self.condition:
                if data:
                    self.chunks.append((name, data))
                else:
                    self.open_streams -= 1
                self.condition.notify_all()
            if not data:
                return

    def receive(self, timeout):
        """(morceaux, code de sortie une fois le processus fini), ou None si rien dans le délai."""
        with self.condition:
            if not self.condition.wait_for(lambda: self.chunks or self.open_streams == 0, timeout):
                return None
            chunks, self.chunks = self.chunks, []
            ended = self.open_streams == 0
        return chunks, (self.process.wait() if ended else None)

    def send(self, data, end):
        try:
            if data:
                self.process.stdin.write(data)
                self.process.stdin.flush()
            if end:
                self.process.stdin.close()
        except (BrokenPipeError, ValueError):
            pass

    def kill(self):
        if self.process.poll() is None:
            self.process.kill()


shells = {}
shells_lock = threading.Lock()


def q(prefix, name):
    return "{%s}%s" % (NS[prefix], name)


def envelope(body_xml, action="", status=200):
    return status, (
        '<s:Envelope xmlns:s="%s" xmlns:a="%s" xmlns:w="%s" xmlns:rsp="%s">'
        '<s:Header><a:Action>%s</a:Action></s:Header><s:Body>%s</s:Body></s:Envelope>'
        % (NS["s"], NS["a"], NS["w"], NS["rsp"], action, body_xml))


def operation_timeout_fault():
    return envelope(
        '<s:Fault><s:Code><s:Value>s:Receiver</s:Value></s:Code>'
        '<s:Reason><s:Text xml:lang="en-US">The WS-Management service cannot complete the operation within '
        'the time specified in OperationTimeout.</s:Text></s:Reason><s:Detail>'
        '<f:WSManFault xmlns:f="http://schemas.microsoft.com/wbem/wsman/1/wsmanfault" Code="%s" Machine="localhost">'
        '<f:Message>OperationTimeout</f:Message></f:WSManFault></s:Detail></s:Fault>' % OPERATION_TIMEOUT_FAULT,
        status=500)


def parse_duration(text):
    match = re.match(r"^PT([0-9.]+)S$", text or "")
    return float(match.group(1)) if match else 60.0


def handle_soap(document):
    root = ET.fromstring(document)
    header = root.find(q("s", "Header"))
    body = root.find(q("s", "Body"))
    action = header.findtext(q("a", "Action")) or ""
    selector = header.find(".//%s[@Name='ShellId']" % q("w", "Selector"))
    shell_id = selector.text if selector is not None else None
    verb = action.rsplit("/", 1)[-1]

    if verb == "Create":
        shell_id = str(uuid.uuid4()).upper()
        with shells_lock:
            shells[shell_id] = {}
        return envelope("<rsp:Shell><rsp:ShellId>%s</rsp:ShellId></rsp:Shell>" % shell_id, action + "Response")

    with shells_lock:
        commands = shells.get(shell_id)
    if commands is None:
        return envelope("<s:Fault><s:Reason><s:Text>shell inconnu</s:Text></s:Reason></s:Fault>", status=400)

    if verb == "Command":
        line = body.find(q("rsp", "CommandLine"))
        arguments = (line.findtext(q("rsp", "Arguments")) or "").split()
        command_id = str(uuid.uuid4()).upper()
        commands[command_id] = Command(build_argv(line.findtext(q("rsp", "Command")), arguments))
        return envelope("<rsp:CommandResponse><rsp:CommandId>%s</rsp:CommandId></rsp:CommandResponse>"
                        % command_id, action + "Response")

    if verb == "Send":
        stream = body.find(".//" + q("rsp", "Stream"))
        command = commands.get(stream.get("CommandId"))
        if command is not None:
            command.send(base64.b64decode(stream.text or ""), stream.get("End") == "true")
        return envelope("<rsp:SendResponse/>", action + "Response")

    if verb == "Receive":
        command_id = body.find(".//" + q("rsp", "DesiredStream")).get("CommandId")
        command = commands.get(command_id)
        result = command.receive(parse_duration(header.findtext(q("w", "OperationTimeout"))))
        if result is None:
            return operation_timeout_fault()
        chunks, exit_code = result
        streams = "".join('<rsp:Stream Name="%s" CommandId="%s">%s</rsp:Stream>'
                          % (name, command_id, base64.b64encode(data).decode()) for name, data in chunks)
        if exit_code is None:
            state = '<rsp:CommandState CommandId="%s" State="%s"/>' % (command_id, RUNNING)
        else:
            state = ('<rsp:CommandState CommandId="%s" State="%s"><rsp:ExitCode>%d</rsp:ExitCode></rsp:CommandState>'
                     % (command_id, DONE, exit_code))
        return envelope("<rsp:ReceiveResponse>%s%s</rsp:ReceiveResponse>" % (streams, state), action + "Response")

    if verb == "Signal":
        command = commands.pop(body.find(q("rsp", "Signal")).get("CommandId"), None)
        if command is not None:
            command.kill()
        return envelope("<rsp:SignalResponse/>", action + "Response")

    if verb == "Delete":
        with shells_lock:
            shells.pop(shell_id, None)
        for command in commands.values():
            command.kill()
        return envelope("", action + "Response")

    return envelope("<s:Fault><s:Reason><s:Text>action non prise en charge</s:Text></s:Reason></s:Fault>", status=400)


class WinrmHandler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        document = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        expected = "Basic " + base64.b64encode(("%s:%s" % (args.user, args.password)).encode()).decode()
        if self.headers.get("Authorization") != expected:
            self.reply(401, b"", {"WWW-Authenticate": 'Basic realm="WSMAN"'})
            return
        if self.path != "/wsman":
            self.reply(404, b"")
            return
        status, text = handle_soap(document)
        self.reply(status, text.encode("utf-8"), {"Content-Type": "application/soap+xml;charset=UTF-8"})

    def reply(self, status, payload, headers=None):
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, format, *values):
        pass


def self_signed_context():
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "localhost")])
    now = datetime.datetime.now(datetime.timezone.utc)
    certificate = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(key.public_key())
                   .serial_number(x509.random_serial_number())
                   .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=30))
                   .sign(key, hashes.SHA256()))
    with tempfile.NamedTemporaryFile("wb", suffix=".pem", delete=False) as pem:
        pem.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.TraditionalOpenSSL,
                                    serialization.NoEncryption()))
        pem.write(certificate.public_bytes(serialization.Encoding.PEM))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(pem.name)
    os.unlink(pem.name)
    return context


def serve_winrm(port, context=None):
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), WinrmHandler)
    server.daemon_threads = True
    if context is not None:
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


# --------------------------------------------------------------------------- OpenSSH

class SshServer(asyncssh.SSHServer):
    def begin_auth(self, username):
        return True

    def password_auth_supported(self):
        return True

    def validate_password(self, username, password):
        return username == args.user and password == args.password

    def public_key_auth_supported(self):
        return args.authorized_key is not None

    def validate_public_key(self, username, key):
        authorized = asyncssh.read_public_key(args.authorized_key)
        return username == args.user and key.public_data == authorized.public_data


async def run_ssh_command(process):
    words = (process.command or "").split()
    child = await asyncio.create_subprocess_exec(*build_argv(words[0], words[1:]), cwd=args.root,
                                                 stdin=asyncio.subprocess.PIPE, stdout=asyncio.subprocess.PIPE,
                                                 stderr=asyncio.subprocess.PIPE)

    async def relay_stdin():
        try:
            while data := await process.stdin.read(65536):
                child.stdin.write(data)
                await child.stdin.drain()
            child.stdin.close()
        except (asyncssh.BreakReceived, asyncssh.SignalReceived, ConnectionError):
            pass

    async def relay(reader, writer):
        while data := await reader.read(65536):
            writer.write(data)

    stdin_task = asyncio.ensure_future(relay_stdin())
    output = asyncio.ensure_future(asyncio.gather(relay(child.stdout, process.stdout),
                                                  relay(child.stderr, process.stderr)))
    closed = asyncio.ensure_future(process.wait_closed())
    await asyncio.wait({output, closed}, return_when=asyncio.FIRST_COMPLETED)
    if not output.done():
        child.kill()
    await child.wait()
    stdin_task.cancel()
    if not closed.done():
        process.exit(child.returncode)


async def serve_ssh(port):
    await asyncssh.create_server(
        SshServer, "127.0.0.1", port,
        server_host_keys=[asyncssh.generate_private_key("ssh-ed25519")],
        process_factory=run_ssh_command, encoding=None,
        sftp_factory=lambda channel: asyncssh.SFTPServer(channel, chroot=args.root.encode()))


def main():
    global args
    parser = argparse.ArgumentParser(description="Stand-in d'un hôte Windows (WinRM et OpenSSH, vrai PowerShell).")
    parser.add_argument("--root", required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--authorized-key")
    parser.add_argument("--winrm-port", type=int)
    parser.add_argument("--winrm-https-port", type=int)
    parser.add_argument("--ssh-port", type=int)
    args = parser.parse_args()
    args.root = os.path.realpath(args.root)
    os.makedirs(args.root, exist_ok=True)

    if args.winrm_port:
        serve_winrm(args.winrm_port)
    if args.winrm_https_port:
        serve_winrm(args.winrm_https_port, self_signed_context())
    loop = asyncio.new_event_loop()
    if args.ssh_port:
        loop.run_until_complete(serve_ssh(args.ssh_port))
    print("prêt", flush=True)
    loop.run_forever()


if __name__ == "__main__":
    main()
