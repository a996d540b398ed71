#!/usr/bin/env python3
"""Stand-in for this machine's SQL Server instances, the SQL Browser and their Windows services.

Usage: python3 stubs/sqlserver.py MACHINE.json   (with MONO_REGISTRY_PATH set)

It lays out the machine that MACHINE.json describes (data folders and files under "root", and the
registry that the program reads, in Mono's format under $MONO_REGISTRY_PATH), prints "ready", then serves
until killed, on 127.0.0.1: the SQL Browser and the service commands of the C# stand-ins on UDP 1434, and
one TDS port per instance. Only the statements the program sends are understood, each doing its work on
the state below and on the files on disk.

MACHINE.json:
  "root": folder the machine is laid out in (wiped first when it holds a previous layout),
  "files": [paths under root], "readonly": [paths under root, made read-only],
  "damaged": [paths of "files" written so that they match no database],
  "uninstall": {KEY: {"DisplayName": ..., "InstallLocation": folder under root}},
  "instances": {NAME: {"sa": password, "version": "MSSQL10_50" (its registry key is VERSION.NAME),
      "service": "Running|Stopped|Paused",
      "startmode": "Automatic|Manual|Disabled", "master": false to leave DATA/master.mdf out,
      "logins": {LOGIN: {"password": ..., "enabled": true}},
      "databases": {DB: {"state": "ONLINE", "access": "MULTI_USER", "damaged": false,
                         "files": [paths under root], "users": {USER: {"login": LOGIN, "schema": owned schema}}}}}}
Each instance's data root is ROOT/VERSION.NAME/MSSQL, with DATA/master.mdf and Template Data/master.mdf.
"""
import json, os, re, shutil, socket, socketserver, struct, sys, threading
from xml.sax.saxutils import escape, quoteattr

SYSTEM_DBS = ('master', 'tempdb', 'model', 'msdb')
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
MARKER = '.machine'
lock = threading.RLock()
machine = {}


class SqlError(Exception):
    def __init__(self, number, message, cls=16):
        super().__init__(message)
        self.number, self.message, self.cls = number, message, cls


def find(items, name):
    """The key of items that names name, as SQL Server compares names (case-insensitive); None if absent."""
    return next((k for k in items if k.lower() == name.lower()), None)


def disk(path):
    """A Windows path as this machine has it: backslashes read as slashes, and each name matched without case."""
    path = path.replace('\\', '/')
    if os.path.exists(path):
        return path
    found = '/'
    for part in path.strip('/').split('/'):
        names = os.listdir(found) if os.path.isdir(found) else []
        found = os.path.join(found, next((n for n in names if n.lower() == part.lower()), part))
    return found


def sql_key(name):
    return machine['instances'][name].get('version', 'MSSQL10_50') + '.' + name


def data_root(name):
    return os.path.join(machine['root'], sql_key(name), 'MSSQL')


# ---- laying out the machine ----

def write_key(path, values):
    """A registry key of LocalMachine in Mono's format: one folder per key, named in lower case."""
    folder = os.path.join(os.environ['MONO_REGISTRY_PATH'], 'LocalMachine', *path.lower().split('\\'))
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, 'values.xml'), 'w', encoding='utf-8') as f:
        f.write('<values>\n' + ''.join('<value name=%s type="string">%s</value>\n' % (quoteattr(n), escape(v))
                                        for n, v in values.items()) + '</values>\n')
    return folder


def lay_out():
    root = machine['root'] = os.path.abspath(machine['root'])
    if os.path.exists(os.path.join(root, MARKER)):
        shutil.rmtree(root)
    shutil.rmtree(os.path.join(os.environ['MONO_REGISTRY_PATH'], 'LocalMachine'), ignore_errors=True)
    os.makedirs(root)
    open(os.path.join(root, MARKER), 'w').close()
    files = list(machine.get('files', []))
    sql = 'SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\'
    write_key(sql + 'Instance Names\\SQL', {name: sql_key(name) for name in machine['instances']})
    for name, inst in machine['instances'].items():
        inst.setdefault('service', 'Running')
        inst.setdefault('startmode', 'Automatic')
        inst.setdefault('logins', {})
        inst.setdefault('databases', {})
        inst['config'] = {'show advanced options': [0, 0], 'xp_cmdshell': [0, 0]}
        inst['generation'] = 0
        base = os.path.relpath(data_root(name), root)
        os.makedirs(os.path.join(data_root(name), 'DATA'))
        files.append(os.path.join(base, 'Template Data', 'master.mdf'))
        if inst.get('master', True):
            files.append(os.path.join(base, 'DATA', 'master.mdf'))
        for db in inst['databases'].values():
            db.setdefault('state', 'ONLINE')
            db.setdefault('access', 'MULTI_USER')
            db.setdefault('damaged', False)
            db.setdefault('users', {})
            db['files'] = [os.path.join(root, f) for f in db.get('files', [])]
        folder = write_key(sql + sql_key(name), {'': name})
        # Mono lowers key names on open but lists folders as they are: the link gives the listing its case
        os.symlink(os.path.basename(folder), os.path.join(os.path.dirname(folder), sql_key(name)))
        write_key(sql + sql_key(name) + '\\Setup', {'SQLDataRoot': data_root(name)})
    for key, app in machine.get('uninstall', {}).items():
        location = os.path.join(root, app['InstallLocation'], '')
        os.makedirs(location, exist_ok=True)
        write_key('Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\' + key,
                  {'DisplayName': app['DisplayName'], 'InstallLocation': location})
    for f in files:
        path = os.path.join(root, f)
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, 'w') as out:
            out.write('template' if 'Template Data' in f else 'damaged' if f in machine.get('damaged', []) else
                      os.path.basename(f))
    for f in machine.get('readonly', []):
        os.chmod(os.path.join(root, f), 0o444)


# ---- the Windows services, for the C# stand-ins ----

def service(command):
    verb, _, rest = command.partition(' ')
    name, _, mode = rest.partition(' ')
    inst_name = find(machine['instances'], name[6:]) if name.lower().startswith('mssql$') else None
    if inst_name is None:
        raise SqlError(0, "Service %s was not found on computer '.'." % name)
    inst = machine['instances'][inst_name]
    if verb == 'status':
        return inst['service']
    if verb == 'startmode':
        inst['startmode'] = mode
        return 'ok'
    if verb == 'stop':
        if inst['service'] == 'Stopped':
            raise SqlError(0, "Cannot stop %s service on computer '.'." % name)
        inst['service'] = 'Stopped'
        return inst['service']
    if verb == 'start':
        master = os.path.join(data_root(inst_name), 'DATA', 'master.mdf')
        if inst['service'] != 'Stopped' or inst['startmode'] == 'Disabled' or not os.path.exists(master):
            raise SqlError(0, "Cannot start service %s on computer '.'." % name)
        with open(master) as f:
            if f.read() == 'template':  # a master database fresh from Template Data knows no databases or logins
                inst['databases'].clear()
                inst['logins'].clear()
        inst['service'] = 'Running'
        inst['generation'] += 1
        return inst['service']
    raise SqlError(0, 'unknown command ' + verb)


class Browser(socketserver.BaseRequestHandler):
    def handle(self):
        data, sock = self.request
        with lock:
            if data[:1] == b'\x04':
                name = find(machine['instances'], data[1:].split(b'\0')[0].decode('ascii', 'replace'))
                if name is None or machine['instances'][name]['service'] != 'Running':
                    return
                text = 'ServerName;%s;InstanceName;%s;IsClustered;No;Version;10.50.1600.1;tcp;%d;;' % (
                    socket.gethostname(), name, machine['instances'][name]['port'])
                reply = b'\x05' + struct.pack('<H', len(text)) + text.encode('ascii')
            else:
                try:
                    reply = service(data.decode()).encode()
                except SqlError as e:
                    reply = ('error ' + e.message).encode()
        sock.sendto(reply, self.client_address)


# ---- TDS ----

def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def done(token, status=0, count=None):
    return struct.pack('<BHHQ', token, status | (0x10 if count is not None else 0), 0xC1 if count is not None else 0,
                       count or 0)


def env_change(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xE3' + struct.pack('<H', len(body)) + body


def error_token(e):
    body = struct.pack('<iBB', e.number, 1, e.cls) + us_varchar(e.message) + b_varchar('LOCALHOST') + b_varchar('') + \
        struct.pack('<i', 1)
    return b'\xAA' + struct.pack('<H', len(body)) + body


def rows_tokens(column, rows):
    meta = b'\x81' + struct.pack('<HIH', 1, 0, 0x09) + b'\xE7' + struct.pack('<H', 512) + COLLATION + b_varchar(column)
    return meta + b''.join(b'\xD1' + (b'\xFF\xFF' if r is None else struct.pack('<H', len(r) * 2) + r.encode('utf-16-le'))
                           for r in rows)


class Tds(socketserver.BaseRequestHandler):
    def setup(self):
        self.inst = machine['instances'][self.server.inst_name]
        self.user, self.db, self.generation = None, 'master', None

    def read_message(self):
        kind, data = None, b''
        while True:
            header = self.recv(8)
            kind, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
            data += self.recv(length - 8)
            if status & 1:
                return kind, data

    def recv(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise ConnectionError
            data += chunk
        return data

    def send(self, kind, data):
        for i in range(0, max(len(data), 1), 4088):
            part = data[i:i + 4088]
            last = 1 if i + 4088 >= len(data) else 0
            self.request.sendall(struct.pack('>BBHHBB', kind, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        try:
            while True:
                kind, data = self.read_message()
                with lock:
                    if kind != 0x12 and (self.inst['service'] != 'Running' or
                                         self.generation not in (None, self.inst['generation'])):
                        return  # the service is stopped: no login, and its connections are gone
                    if kind == 0x12:
                        reply = self.prelogin()
                    elif kind == 0x10:
                        reply = self.login(data)
                    elif kind == 0x01:
                        body, status, count = self.results(data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le'), {})
                        reply = body + done(0xFD, status, count)
                    elif kind == 0x03:
                        reply = self.rpc(data[struct.unpack('<I', data[:4])[0]:])
                    else:
                        reply = done(0xFD, 0x20)
                self.send(0x04, reply)
                if kind == 0x10 and self.user is None:
                    return
        except ConnectionError:
            pass

    def prelogin(self):
        options = [(0, struct.pack('>BBHH', 10, 50, 1600, 1)), (1, b'\x02'), (4, b'\x00')]
        offset, table, payload = 5 * len(options) + 1, b'', b''
        for token, value in options:
            table += struct.pack('>BHH', token, offset + len(payload), len(value))
            payload += value
        return table + b'\xFF' + payload

    def login(self, data):
        def field(i):
            offset, length = struct.unpack('<HH', data[36 + 4 * i:40 + 4 * i])
            return data[offset:offset + 2 * length]
        user = field(1).decode('utf-16-le')
        password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(2)).decode('utf-16-le')
        database = field(8).decode('utf-16-le') or 'master'
        try:
            if user.lower() == 'sa':
                if password != self.inst['sa']:
                    raise SqlError(18456, "Login failed for user '%s'." % user, 14)
            else:
                login = self.inst['logins'].get(find(self.inst['logins'], user) or '')
                if not login or login['password'] != password or not login.get('enabled', True):
                    raise SqlError(18456, "Login failed for user '%s'." % user, 14)
                db = self.database(database)
                if db is None or db['state'] != 'ONLINE' or not any(
                        (u.get('login') or '').lower() == user.lower() for u in db['users'].values()):
                    raise SqlError(4060, 'Cannot open database "%s" requested by the login. The login failed.'
                                   % database, 11)
        except SqlError as e:
            return error_token(e) + done(0xFD, 0x02)
        self.user, self.db, self.generation = user, database, self.inst['generation']
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server') + bytes([10, 50, 6, 64])
        return env_change(1, b_varchar(database), b_varchar('master')) + \
            env_change(7, b'\x05' + COLLATION, b'\x00') + \
            env_change(4, b_varchar('4096'), b_varchar('4096')) + \
            b'\xAD' + struct.pack('<H', len(ack)) + ack + done(0xFD)

    def rpc(self, data):
        # sp_executesql by id: the statement, the declarations, then the values by name
        pos = 6 if data[:2] == b'\xFF\xFF' else 2 + 2 * data[0] + 2
        params = []
        while pos < len(data):
            name_length = data[pos]
            name = data[pos + 1:pos + 1 + 2 * name_length].decode('utf-16-le')
            pos += 1 + 2 * name_length + 1
            kind = data[pos]
            pos += 1 + 2 + (5 if kind in (0xE7, 0xEF, 0xA7, 0xAF) else 0)
            length = struct.unpack('<H', data[pos:pos + 2])[0]
            value = data[pos + 2:pos + 2 + length]
            pos += 2 + length
            params.append((name, value.decode('utf-16-le' if kind in (0xE7, 0xEF) else 'latin-1')))
        body, status, count = self.results(params[0][1], dict(params[2:]))
        return body + done(0xFF, status, count) + b'\x79' + struct.pack('<i', 0) + done(0xFE, status)

    def results(self, sql, params):
        """The tokens of one statement's result, the status of its DONE token and its row count."""
        try:
            column, rows = self.execute(sql.strip().rstrip(';').strip(), params)
        except SqlError as e:
            return error_token(e), 0x02, None
        if column is None:
            return b'', 0, None
        return rows_tokens(column, rows), 0, len(rows)

    # ---- statements ----

    def database(self, name):
        dbs = self.inst['databases']
        if name.lower() in SYSTEM_DBS:
            return {'state': 'ONLINE', 'access': 'MULTI_USER', 'damaged': False, 'users': {}, 'files': []}
        return dbs.get(find(dbs, name) or '')

    def existing(self, name, number=911, message="Database '%s' does not exist. Make sure that the name is entered correctly."):
        db = self.database(name)
        if db is None:
            raise SqlError(number, message % name)
        return db

    def current(self):
        return self.existing(self.db)

    def execute(self, sql, params):
        m = lambda pattern: re.match(pattern + '$', sql, re.I | re.S)
        inst = self.inst
        if m(r'SELECT name from sys\.databases'):
            return 'name', list(SYSTEM_DBS) + list(inst['databases'])
        if r := m(r'SELECT (state_desc|user_access_desc) from sys\.databases where name = @name'):
            column = r.group(1)
            db = self.database(params['@name'])
            return column, [db['state' if column.lower() == 'state_desc' else 'access']] if db else []
        if r := m(r'use (\[.*\]|\w+)'):
            name = r.group(1)
            name = name[1:-1].replace(']]', ']') if name.startswith('[') else name
            db = self.existing(name)
            if db['state'] != 'ONLINE' and not (db['state'] == 'EMERGENCY' and self.user.lower() == 'sa'):
                raise SqlError(945, "Database '%s' cannot be opened due to inaccessible files or insufficient memory "
                                    "or disk space.  See the SQL Server errorlog for details." % name, 14)
            self.db = name
            return None, None
        if m(r'EXEC sp_attach_db @dbname = @name, @filename1 = @file1, @filename2 = @file2'):
            return self.attach(params['@name'], [params['@file1'], params['@file2']])
        if m(r'EXEC sp_attach_single_file_db @dbname = @name, @physname = @file'):
            mdf = params['@file']
            return self.attach(params['@name'], [mdf, mdf[:-len('.mdf')] + '_log.ldf'], new_log=True)
        if r := m(r"sp_configure '([^']+)', (\d)"):
            option, value = r.groups()
            if option not in inst['config'] or (option != 'show advanced options' and
                                                not inst['config']['show advanced options'][1]):
                raise SqlError(15123, "The configuration option '%s' does not exist, or it may be an advanced "
                                      "option." % option)
            inst['config'][option][0] = int(value)
            return None, None
        if m('RECONFIGURE'):
            for option in inst['config'].values():
                option[1] = option[0]
            return None, None
        if m(r'exec xp_cmdshell @cmd'):
            if not inst['config']['xp_cmdshell'][1]:
                raise SqlError(15281, "SQL Server blocked access to procedure 'sys.xp_cmdshell' of component "
                                      "'xp_cmdshell' because this component is turned off as part of the security "
                                      "configuration for this server.")
            return 'output', [self.shell(params['@cmd'])]
        if r := m(r'alter database (\w+) set (emergency|single_user|online|multi_user)'):
            name, option = r.groups()
            db = self.existing(name, 5011, "User does not have permission to alter database '%s', the database does "
                                           "not exist, or the database is not in a state that allows access checks.")
            option = option.lower()
            if option == 'online' and db['damaged']:
                db['state'] = 'SUSPECT'
                raise SqlError(926, "Database '%s' cannot be opened. It has been marked SUSPECT by recovery. See the "
                                    "SQL Server errorlog for more information." % name, 14)
            if option in ('emergency', 'online'):
                db['state'] = option.upper()
            else:
                db['access'] = option.upper()
            return None, None
        if r := m(r'dbcc checkdb \((\w+),\s*repair_allow_data_loss\)'):
            name = r.group(1)
            db = self.existing(name, 2520, "Could not find database '%s'. The database either does not exist, or was "
                                           "dropped before a statement tried to use it. Verify if the database exists "
                                           "by looking up in the sys.databases view.")
            if db['access'] != 'SINGLE_USER':
                raise SqlError(7919, 'Repair statement not processed. Database needs to be in single user mode.')
            db['damaged'] = False
            return None, None
        if r := m(r"IF\s+EXISTS \(SELECT \* FROM (master\.dbo\.syslogins|sys\.schemas|sys\.database_principals) "
                  r"WHERE name = N'([^']*)'\)\s*(.*)"):
            view, name, statement = r.groups()
            if view.lower().endswith('syslogins'):
                exists = find(inst['logins'], name)
            elif view.lower() == 'sys.schemas':
                exists = any((u.get('schema') or '').lower() == name.lower() for u in self.current()['users'].values())
            else:
                exists = find(self.current()['users'], name)
            return self.execute(statement.strip(), params) if exists else (None, None)
        if r := m(r"EXEC master\.dbo\.sp_droplogin @loginame = N'([^']*)'"):
            name = find(inst['logins'], r.group(1))
            if name is None:
                raise SqlError(15007, "'%s' is not a valid login or you do not have permission." % r.group(1))
            del inst['logins'][name]
            for db in inst['databases'].values():  # its users stay, orphaned
                for user in db['users'].values():
                    if (user.get('login') or '').lower() == name.lower():
                        user['login'] = None
            return None, None
        if r := m(r'drop schema (\w+)'):
            name = r.group(1)
            owners = [u for u in self.current()['users'].values() if (u.get('schema') or '').lower() == name.lower()]
            if not owners:
                raise SqlError(15151, "Cannot drop the schema '%s', because it does not exist or you do not have "
                                      "permission." % name)
            owners[0]['schema'] = None
            return None, None
        if r := m(r'drop user (\w+)'):
            users = self.current()['users']
            name = find(users, r.group(1))
            if name is None:
                raise SqlError(15151, "Cannot drop the user '%s', because it does not exist or you do not have "
                                      "permission." % r.group(1))
            if users[name].get('schema'):
                raise SqlError(15138, 'The database principal owns a schema in the database, and cannot be dropped.')
            del users[name]
            return None, None
        if r := m(r"CREATE LOGIN (\w+) WITH PASSWORD=N'([^']*)', DEFAULT_DATABASE=(\w+),.*"):
            name, password = r.group(1, 2)
            if find(inst['logins'], name):
                raise SqlError(15025, "The server principal '%s' already exists." % name)
            inst['logins'][name] = {'password': password, 'enabled': True}
            return None, None
        if r := m(r'CREATE USER (\w+) FOR LOGIN (\w+) WITH DEFAULT_SCHEMA=(\w+)'):
            name, login = r.group(1, 2)
            users = self.current()['users']
            if not find(inst['logins'], login):
                raise SqlError(15007, "'%s' is not a valid login or you do not have permission." % login)
            if find(users, name):
                raise SqlError(15023, "User, group, or role '%s' already exists in the current database." % name)
            users[name] = {'login': login, 'schema': None}
            return None, None
        if r := m(r"EXEC sp_addrolemember '([^']+)', '([^']+)'"):
            role, name = r.groups()
            users = self.current()['users']
            if not find(users, name):
                raise SqlError(15410, "User or role '%s' does not exist in this database." % name, 11)
            users[find(users, name)].setdefault('roles', []).append(role)
            return None, None
        if r := m(r'ALTER LOGIN (\w+) Enable'):
            name = find(inst['logins'], r.group(1))
            if name is None:
                raise SqlError(15151, "Cannot alter the login '%s', because it does not exist or you do not have "
                                      "permission." % r.group(1))
            inst['logins'][name]['enabled'] = True
            return None, None
        if r := m(r"execute sp_change_users_login 'update_one', '([^']+)', '([^']+)'"):
            user, login = r.groups()
            users = self.current()['users']
            if not find(users, user):
                raise SqlError(15291, "Terminating this procedure. The User name '%s' is absent or invalid." % user, 11)
            if not find(inst['logins'], login):
                raise SqlError(15291, "Terminating this procedure. The Login name '%s' is absent or invalid." % login, 11)
            users[find(users, user)]['login'] = find(inst['logins'], login)
            return None, None
        raise SqlError(102, "Incorrect syntax near '%s'." % sql.split()[0], 15)

    def attach(self, name, files, new_log=False):
        dbs = self.inst['databases']
        if find(dbs, name) or name.lower() in SYSTEM_DBS:
            raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
        new_log = new_log and not os.path.isfile(disk(files[1]))  # a log that is there is used, not rebuilt
        for path in files[:1] if new_log else files:
            if not os.path.isfile(disk(path)):
                raise SqlError(5120, 'Unable to open the physical file "%s". Operating system error 2: "2(The system '
                                     'cannot find the file specified.)".' % path)
            with open(disk(path)) as f:
                if f.read() != os.path.basename(disk(path)):
                    raise SqlError(5173, 'One or more files do not match the primary file of the database. If you are '
                                         'attempting to attach a database, retry the operation with the correct files.')
        if new_log:
            with open(disk(files[1]), 'w') as log:
                log.write(os.path.basename(disk(files[1])))
        dbs[name] = {'state': 'ONLINE', 'access': 'MULTI_USER', 'damaged': False, 'users': {},
                     'files': [os.path.abspath(disk(f)) for f in files]}
        return None, None

    def shell(self, command):
        m = re.match(r'del "(.*)"$', command)
        if not m:
            return "'%s' is not recognized as an internal or external command." % command.split()[0]
        path = os.path.abspath(disk(m.group(1)))
        if not os.path.isfile(path):
            return 'Could Not Find ' + m.group(1)
        if any(path in db['files'] for db in self.inst['databases'].values()):
            return 'The process cannot access the file because it is being used by another process.'
        if not os.stat(path).st_mode & 0o222:
            return 'Access is denied.'
        os.remove(path)
        return None


def main():
    with open(sys.argv[1], encoding='utf-8') as f:
        machine.update(json.load(f))
    lay_out()
    servers = [socketserver.ThreadingUDPServer(('127.0.0.1', 1434), Browser)]
    for name, inst in machine['instances'].items():
        server = socketserver.ThreadingTCPServer(('127.0.0.1', 0), Tds)
        server.daemon_threads = True
        server.inst_name = name
        inst['port'] = server.server_address[1]
        servers.append(server)
    for server in servers:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print('ready', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main()
