#!/usr/bin/env python3
# Part of the stand-in MySQL (stubs/dualshield), not of the product: MySQL 5.7's replication statements on MariaDB.
# Listens on das.ini's port and bind-address, as MySQL would, and hands each connection on to MariaDB's socket
# (MariaDB itself listens on no port), holding it while MariaDB starts. The protocol passes through as it comes,
# but for the text of a query, whose MySQL forms become MariaDB's (translate), and the reply to SHOW SLAVE STATUS,
# whose Connection_name column is named Channel_Name, as in MySQL. The mysqld wrapper starts it; it stays
# through MySQL's restarts. Usage: translator.py <das.ini as MariaDB reads it>
import re, socket, subprocess, sys, threading, time

ini = dict(re.findall(r'(?m)^\s*([\w-]+)\s*=\s*(.*?)\s*$', open(sys.argv[1]).read()))
STATEMENT = r'(?i)(^|;)(\s*)'


def connections():
    """The names of MariaDB's replication connections."""
    rows = subprocess.run(['mariadb', '--socket=' + ini['socket'], '-u', 'root', '-N', '-B', '-e', 'SHOW ALL SLAVES STATUS'],
                          capture_output=True, text=True).stdout.splitlines()
    return [row.split('\t')[0] for row in rows if row.split('\t')[0]]


def translate(sql):
    """A batch of statements with MySQL's forms in MariaDB's; and whether it shows the slaves' status."""
    sql, shows = re.subn(STATEMENT + r'SHOW\s+SLAVE\s+STATUS\b', r'\1\2SHOW ALL SLAVES STATUS', sql)
    # The skip counter set after STOP SLAVE FOR CHANNEL belongs to the connection named in default_master_connection.
    sql = re.sub(STATEMENT + r'(START|STOP)\s+SLAVE\s+FOR\s+CHANNEL\s+("[^"]*"|\'[^\']*\'|[^\s;]+)\s*(?=;|$)',
                 r'\1\2SET @@default_master_connection = \4; \3 SLAVE FOR CHANNEL \4', sql)
    sql = re.sub(STATEMENT + r'(START|STOP)\s+SLAVE\s*(?=;|$)', r'\1\2\3 ALL SLAVES', sql)
    # '' is the default connection, whatever default_master_connection the session has.
    sql = re.sub(STATEMENT + r'RESET\s+SLAVE\s+ALL\s*(?=;|$)', lambda m: m[1] + m[2] + ''.join(
        "RESET SLAVE '%s' ALL; " % name.replace("'", "''") for name in connections()) + "RESET SLAVE '' ALL", sql)
    # MariaDB's mysql.user is a view of mysql.global_priv.
    sql = re.sub(r'(?i)\bUPDATE(\s+IGNORE)?\s+(mysql\.)?user\s+SET\s+host\b', r'UPDATE\1 mysql.global_priv SET host', sql)
    return sql, shows > 0


def packets(sock):
    """The protocol's packets as they come on a socket, each with its four-byte header (length, sequence number)."""
    buffer = bytearray()
    while True:
        while len(buffer) < 4 or len(buffer) < 4 + int.from_bytes(buffer[:3], 'little'):
            data = sock.recv(65536)
            if not data:
                return
            buffer += data
        size = 4 + int.from_bytes(buffer[:3], 'little')
        yield bytes(buffer[:size])
        del buffer[:size]


def packet(header, payload):
    return len(payload).to_bytes(3, 'little') + header[3:4] + payload


def pump(source, target, change):
    try:
        for p in packets(source):
            target.sendall(change(p))
    except OSError:
        pass
    for s in (source, target):
        try:
            s.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass


def serve(client):
    server = None
    for _ in range(120):
        try:
            server = socket.socket(socket.AF_UNIX)
            server.connect(ini['socket'])
            break
        except OSError:
            server.close()
            server = None
            time.sleep(0.25)
    if server is None:
        client.close()
        return
    renaming = [False]

    def request(p):
        # A command starts a new exchange with sequence number 0; COM_QUERY (3) carries the query's text.
        if p[3] != 0:
            return p
        renaming[0] = False
        if p[4:5] != b'\x03' or len(p) - 4 == 0xffffff:
            return p
        sql, renaming[0] = translate(p[5:].decode('latin-1'))
        return packet(p, b'\x03' + sql.encode('latin-1'))

    def reply(p):
        # A column definition starts with its catalog, "def"; names are length-prefixed.
        if renaming[0] and p[4:8] == b'\x03def':
            return packet(p, p[4:].replace(b'\x0fConnection_name', b'\x0cChannel_Name'))
        return p

    replies = threading.Thread(target=pump, args=(server, client, reply), daemon=True)
    replies.start()
    pump(client, server, request)
    replies.join()
    client.close()
    server.close()


listener = socket.socket()
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
try:
    listener.bind((ini.get('bind-address', '0.0.0.0'), int(ini.get('port', 3306))))
except OSError:
    sys.exit(0)  # already listening from an earlier start of MySQL
listener.listen(64)
while True:
    connection, _ = listener.accept()
    threading.Thread(target=serve, args=(connection,), daemon=True).start()
