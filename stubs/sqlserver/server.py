#!/usr/bin/env python3
# Stand-in for the SQL Server instances (engine, SQL Server Agent, replication, SQL Browser) that the program's
# jobs and tests talk to. One process serves every instance of the seed on its loopback address: TDS 7.4 on
# TCP Address:Port, SQL Browser (SSRP) on UDP Address:1434. It answers the T-SQL shapes the program sends, the
# system procedures it calls and the state RPC sp_stub_state (get, keys, set, remove or instance on a JSON path;
# SQLDMO's stand-in works through it), and rewrites the whole state as indented JSON after every change.
# Written from the protocol documents and the callers only.
import argparse, datetime, json, os, re, signal, socket, struct, sys, threading, uuid

LOCK = threading.RLock()
STATE = {}
STATE_PATH = None
LAST_SAVED = None
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
VERSION = '9.00.1399.06'


class SqlError(Exception):
    def __init__(self, msg, num=50000, sev=16, state=1):
        super().__init__(msg)
        self.msg, self.num, self.sev, self.state = msg, num, sev, state


def save():
    global LAST_SAVED
    text = json.dumps(STATE, indent=1)
    if text != LAST_SAVED:
        tmp = STATE_PATH + '.tmp'
        with open(tmp, 'w', encoding='utf-8') as f:
            f.write(text + '\n')
        os.replace(tmp, STATE_PATH)
        LAST_SAVED = text


def ckey(d, k):
    """The stored spelling of key k in dict d (case-insensitive), or None."""
    if k in d:
        return k
    kl = str(k).lower()
    return next((x for x in d if x.lower() == kl), None)


def cget(d, k, msg=None, num=50000):
    key = ckey(d, k) if isinstance(d, dict) and k is not None else None
    if key is None:
        raise SqlError(msg or "'%s' does not exist." % k, num)
    return d[key]


# ---------------------------------------------------------------- TDS token building
def u16s(s):
    return s.encode('utf-16le')


def bvar(s):
    b = u16s(s or '')
    return bytes([len(b) // 2]) + b


def usvar(s):
    b = u16s(s or '')
    return struct.pack('<H', len(b) // 2) + b


def envchange(kind, new, old):
    if kind == 7:
        body = bytes([7, len(new)]) + new + bytes([len(old)]) + old
    else:
        body = bytes([kind]) + bvar(new) + bvar(old)
    return b'\xe3' + struct.pack('<H', len(body)) + body


def message(tok, num, text, sev, server, state=1):
    body = struct.pack('<iBB', num, state, sev) + usvar(text) + bvar(server) + bvar('') + struct.pack('<i', 1)
    return bytes([tok]) + struct.pack('<H', len(body)) + body


def done(tok=0xFD, status=0, count=None, cmd=0):
    if count is not None:
        status |= 0x10
    return struct.pack('<BHHQ', tok, status, cmd, count or 0)


# Result column types: i4, i8, bit, flt, nv, nvmax, vb, vbmax. TYPE_INFO bytes for each.
TYPEINFO = {'i4': b'\x26\x04', 'i8': b'\x26\x08', 'bit': b'\x68\x01', 'flt': b'\x6d\x08',
            'nv': b'\xe7\x40\x1f' + COLLATION, 'nvmax': b'\xe7\xff\xff' + COLLATION,
            'vb': b'\xa5\x40\x1f', 'vbmax': b'\xa5\xff\xff'}


def plp(data):
    if data is None:
        return b'\xff' * 8
    out = struct.pack('<Q', len(data))
    if data:
        out += struct.pack('<I', len(data)) + data
    return out + b'\0\0\0\0'


def enc(t, v):
    if t in ('i4', 'i8'):
        return b'\0' if v is None else (b'\x04' + struct.pack('<i', int(v)) if t == 'i4'
                                        else b'\x08' + struct.pack('<q', int(v)))
    if t == 'bit':
        return b'\0' if v is None else b'\x01' + bytes([1 if v else 0])
    if t == 'flt':
        return b'\0' if v is None else b'\x08' + struct.pack('<d', float(v))
    if t in ('nv', 'nvmax'):
        data = None if v is None else u16s(v if isinstance(v, str) else json.dumps(v) if isinstance(v, (dict, list))
                                            else str(v))
    else:
        data = None if v is None else bytes(v)
    if t.endswith('max'):
        return plp(data)
    return b'\xff\xff' if data is None else struct.pack('<H', len(data)) + data


def infer(vals):
    vals = [v for v in vals if v is not None]
    if not vals:
        return 'nv'
    if all(isinstance(v, bool) for v in vals):
        return 'bit'
    if all(isinstance(v, int) and not isinstance(v, bool) for v in vals):
        return 'i4' if all(-2 ** 31 <= v < 2 ** 31 for v in vals) else 'i8'
    if all(isinstance(v, (int, float)) and not isinstance(v, bool) for v in vals):
        return 'flt'
    if all(isinstance(v, (bytes, bytearray)) for v in vals):
        return 'vb' if all(len(v) <= 8000 for v in vals) else 'vbmax'
    return 'nv'


def resultset(cols, rows):
    """cols: list of (name, type or None); rows: lists of values. Returns COLMETADATA + ROW tokens."""
    types = []
    for i, (name, t) in enumerate(cols):
        t = t or infer([r[i] for r in rows])
        if t == 'nv' and any(v is not None and len(v if isinstance(v, str) else str(v)) > 4000
                             for v in (r[i] for r in rows)):
            t = 'nvmax'
        types.append(t)
    out = bytearray(b'\x81' + struct.pack('<H', len(cols)))
    for (name, _), t in zip(cols, types):
        out += struct.pack('<IH', 0, 1) + TYPEINFO[t] + bvar(name)
    for r in rows:
        out += b'\xd1' + b''.join(enc(t, v) for t, v in zip(types, r))
    return bytes(out)


# ---------------------------------------------------------------- TDS value decoding (RPC parameters)
class Reader:
    def __init__(self, data, pos=0):
        self.d, self.p = data, pos

    def take(self, n):
        if self.p + n > len(self.d):
            raise SqlError('Malformed request.')
        b = self.d[self.p:self.p + n]
        self.p += n
        return b

    def un(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize(fmt)))[0]

    def bvar(self):
        return self.take(self.un('B') * 2).decode('utf-16le')

    def more(self):
        return self.p < len(self.d)


FIXED = {0x1F: 0, 0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3A: 4, 0x3B: 4, 0x3C: 8, 0x3D: 8, 0x3E: 8, 0x7A: 4, 0x7F: 8}
BYTELEN = {0x24, 0x26, 0x37, 0x3F, 0x68, 0x6A, 0x6C, 0x6D, 0x6E, 0x6F}
SCALED = {0x29, 0x2A, 0x2B}
USHORT = {0xA5: False, 0xA7: True, 0xAD: False, 0xAF: True, 0xE7: True, 0xEF: True}
LONGLEN = {0x22: False, 0x23: True, 0x63: True}
EPOCH = datetime.datetime(1900, 1, 1)


def read_typeinfo(r):
    start, t = r.p, r.un('B')
    ti = {'t': t}
    if t in FIXED:
        ti['len'] = FIXED[t]
    elif t in BYTELEN:
        ti['len'] = r.un('B')
        if t in (0x37, 0x3F, 0x6A, 0x6C):
            ti['prec'], ti['scale'] = r.un('B'), r.un('B')
    elif t in SCALED:
        ti['scale'] = r.un('B')
    elif t == 0x28:
        pass
    elif t in USHORT:
        ti['len'] = r.un('H')
        if USHORT[t]:
            r.take(5)
    elif t in LONGLEN:
        ti['len'] = r.un('I')
        if LONGLEN[t]:
            r.take(5)
    elif t == 0xF1:
        if r.un('B'):
            r.bvar(), r.bvar(), r.take(r.un('H') * 2)
    else:
        raise SqlError('Unsupported parameter type 0x%02X.' % t)
    return r.d[start:r.p], ti


def read_plp(r):
    total = r.un('Q')
    if total == 0xFFFFFFFFFFFFFFFF:
        return None
    out = bytearray()
    while True:
        n = r.un('I')
        if n == 0:
            return bytes(out)
        out += r.take(n)


def dec_time(b, scale):
    return datetime.timedelta(microseconds=int.from_bytes(b, 'little') * 10 ** 6 // 10 ** scale)


def dec_date(b):
    return datetime.datetime(1, 1, 1) + datetime.timedelta(days=int.from_bytes(b, 'little'))


def fmt_dt(d):
    return d.strftime('%Y-%m-%d %H:%M:%S')


def read_value(r, ti):
    t = ti['t']
    if t in USHORT:
        if ti['len'] == 0xFFFF:
            data = read_plp(r)
        else:
            n = r.un('H')
            data = None if n == 0xFFFF else r.take(n)
        if data is None or t in (0xA5, 0xAD):
            return data
        return data.decode('utf-16le') if t in (0xE7, 0xEF) else data.decode('cp1252')
    if t in LONGLEN:
        n = r.un('I')
        data = None if n == 0xFFFFFFFF else r.take(n)
        if data is None or t == 0x22:
            return data
        return data.decode('utf-16le' if t == 0x63 else 'cp1252')
    if t == 0xF1:
        data = read_plp(r)
        return None if data is None else data.decode('utf-16le')
    if t in FIXED:
        n = FIXED[t]
    elif t in SCALED or t == 0x28 or t in BYTELEN:
        n = r.un('B')
    if n == 0 or t == 0x1F:
        return None
    b = r.take(n)
    if t in (0x30, 0x34, 0x38, 0x7F) or (t == 0x26):
        return int.from_bytes(b, 'little', signed=n > 1)
    if t in (0x32, 0x68):
        return b[0] != 0
    if t in (0x3B, 0x3E, 0x6D):
        return struct.unpack('<f' if n == 4 else '<d', b)[0]
    if t in (0x3C, 0x7A, 0x6E):
        v = struct.unpack('<i', b)[0] if n == 4 else (struct.unpack('<i', b[:4])[0] << 32) | struct.unpack('<I', b[4:])[0]
        return v / 10000
    if t in (0x3A, 0x3D, 0x6F):
        if n == 4:
            days, mins = struct.unpack('<HH', b)
            return fmt_dt(EPOCH + datetime.timedelta(days=days, minutes=mins))
        days, ticks = struct.unpack('<iI', b)
        return fmt_dt(EPOCH + datetime.timedelta(days=days, milliseconds=ticks * 10 // 3))
    if t in (0x37, 0x3F, 0x6A, 0x6C):
        v = int.from_bytes(b[1:], 'little') * (1 if b[0] else -1)
        return v if ti['scale'] == 0 else v / 10 ** ti['scale']
    if t == 0x24:
        return str(uuid.UUID(bytes_le=b)).upper()
    if t == 0x28:
        return dec_date(b).strftime('%Y-%m-%d')
    if t == 0x29:
        return str(dec_time(b, ti['scale']))
    if t == 0x2A:
        return fmt_dt(dec_date(b[-3:]) + dec_time(b[:-3], ti['scale']))
    if t == 0x2B:
        return fmt_dt(dec_date(b[-5:-2]) + dec_time(b[:-5], ti['scale']))
    raise SqlError('Unsupported parameter type 0x%02X.' % t)


def enc_param(ti, v):
    """Encodes an output value in the parameter's declared type; None when the type is not handled."""
    t = ti['t']
    try:
        if t == 0x26 or t in (0x38, 0x7F, 0x30, 0x34):
            n = ti.get('len', 4)
            if v is None:
                return b'\0'
            return bytes([n]) + int(v).to_bytes(n, 'little', signed=n > 1)
        if t == 0x68:
            return enc('bit', v)
        if t == 0x6D:
            return b'\0' if v is None else (b'\x04' + struct.pack('<f', v) if ti['len'] == 4 else enc('flt', v))
        if t in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):
            if v is not None:
                v = (bytes(v) if t in (0xA5, 0xAD) else str(v).encode('utf-16le' if t in (0xE7, 0xEF) else 'cp1252'))
            if ti['len'] == 0xFFFF:
                return plp(v)
            return b'\xff\xff' if v is None else struct.pack('<H', len(v)) + v
    except (ValueError, TypeError, OverflowError, struct.error):
        pass
    return None


# ---------------------------------------------------------------- T-SQL text helpers
ID = r'(?:\[[^\]]*\]|[\w$#@]+)'
NAME = r'(%s(?:\s*\.\s*(?:%s)?)*)' % (ID, ID)
LIT = r"(?:N?'(?:[^']|'')*'|[-+]?\d+(?:\.\d+)?|null|0x[0-9a-f]*)"


def scan(text, on_code):
    """Walks text outside 'strings', [names] and comments; on_code maps each code char (or returns it)."""
    out, i, n = [], 0, len(text)
    while i < n:
        c = text[i]
        if c == "'":
            j = i + 1
            while j < n:
                if text[j] == "'":
                    if j + 1 < n and text[j + 1] == "'":
                        j += 2
                        continue
                    break
                j += 1
            out.append(text[i:j + 1])
            i = j + 1
        elif c == '[':
            j = text.find(']', i)
            j = n - 1 if j < 0 else j
            out.append(text[i:j + 1])
            i = j + 1
        elif text.startswith('--', i):
            j = text.find('\n', i)
            i = n if j < 0 else j
        elif text.startswith('/*', i):
            j = text.find('*/', i + 2)
            i = n if j < 0 else j + 2
            out.append(' ')
        else:
            out.append(on_code(c))
            i += 1
    return ''.join(out)


def normalize(text):
    return re.sub(r'\s+', ' ', scan(text, lambda c: ' ' if c.isspace() else c)).strip()


def split_top(text, sep=','):
    """Splits on sep outside strings, names and parentheses."""
    depth = [0]

    def code(c):
        if c == '(':
            depth[0] += 1
        elif c == ')':
            depth[0] -= 1
        elif c == sep and depth[0] == 0:
            return '\0'
        return c
    marked = scan(text, code)
    return [p.strip() for p in marked.split('\0')]


def unq(name):
    name = name.strip()
    return name[1:-1] if name.startswith('[') and name.endswith(']') else name


def split_dots(name):
    out, cur, inb = [], '', False
    for c in name.strip():
        if c == '[':
            inb = True
        elif c == ']':
            inb = False
        if c == '.' and not inb:
            out.append(cur.strip())
            cur = ''
        else:
            cur += c
    return out + [cur.strip()]


def lit(s):
    s = s.strip()
    m = re.fullmatch(r"N?'((?:[^']|'')*)'", s, re.S | re.I)
    if m:
        return m.group(1).replace("''", "'")
    if s.lower() == 'null':
        return None
    if re.fullmatch(r'0x[0-9a-fA-F]*', s):
        h = s[2:]
        return bytes.fromhex(h if len(h) % 2 == 0 else '0' + h)
    if re.fullmatch(r'[-+]?\d+', s):
        return int(s)
    if re.fullmatch(r'[-+]?\d*\.\d+|[-+]?\d+\.\d*', s):
        return float(s)
    if s.startswith('(') and s.endswith(')'):
        return lit(s[1:-1])
    raise SqlError('Unsupported value: %s' % s, 102)


def sql_literal(v):
    if v is None:
        return 'NULL'
    if isinstance(v, bool):
        return '1' if v else '0'
    if isinstance(v, (int, float)):
        return repr(v)
    if isinstance(v, (bytes, bytearray)):
        return '0x' + bytes(v).hex()
    return "N'" + str(v).replace("'", "''") + "'"


def substitute(stmt, values):
    """Replaces @name references outside strings with the parameters' literals."""
    out, i = [], 0
    marked = scan(stmt, lambda c: c)  # comments dropped; strings kept verbatim
    for m in re.finditer(r"N?'(?:[^']|'')*'|\[[^\]]*\]|@@?\w+", marked):
        out.append(marked[i:m.start()])
        tok = m.group(0)
        key = tok[1:].lower() if tok.startswith('@') and not tok.startswith('@@') else None
        out.append(sql_literal(values[key]) if key in values else tok)
        i = m.end()
    return ''.join(out) + marked[i:]


# ---------------------------------------------------------------- state helpers
class Param:
    def __init__(self, name, value, output=False, ti=None, tinfo=b''):
        self.name, self.value, self.output, self.ti, self.tinfo = name, value, output, ti, tinfo


def truthy(v):
    return str(v).strip().lower() in ('1', 'true', 'yes') if v is not None else False


def coerce(col, v):
    t = (col.get('Datatype') or '').lower()
    try:
        if v is None:
            return None
        if t in ('int', 'smallint', 'tinyint', 'bigint'):
            return int(v)
        if t == 'bit':
            return truthy(v) if isinstance(v, str) else bool(v)
        if t in ('float', 'real', 'decimal', 'numeric', 'money'):
            return float(v)
        if 'char' in t or 'text' in t or 'date' in t:
            return v if isinstance(v, str) else str(v)
    except ValueError:
        raise SqlError("Conversion failed when converting the value '%s' to data type %s." % (v, t), 245)
    return v


def same(a, b):
    if isinstance(a, str) and isinstance(b, str):
        return a.rstrip().lower() == b.rstrip().lower()
    if isinstance(a, str) or isinstance(b, str):
        try:
            return float(a) == float(b)
        except (TypeError, ValueError):
            return False
    return a == b and a is not None


class Conn:
    """One client session on one instance (also the execution context of a request)."""

    def __init__(self, sock, inst_key):
        self.sock, self.inst_key = sock, inst_key
        self.psize, self.pid, self.login, self.db, self.login_db = 4096, 1, None, 'master', 'master'
        self.spid = 51 + threading.get_ident() % 900
        self.out = bytearray()

    @property
    def inst(self):
        return STATE['Instances'][self.inst_key]

    # ---- wire
    def recv(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.sock.recv(n - len(buf))
            if not chunk:
                raise ConnectionError('closed')
            buf += chunk
        return bytes(buf)

    def read_msg(self):
        data, first = bytearray(), None
        while True:
            typ, status, length = struct.unpack('>BBH', self.recv(4))
            self.recv(4)
            data += self.recv(length - 8)
            if first is None:
                first = (typ, status)
            if status & 1:
                return first[0], first[1], bytes(data)

    def send(self, payload, typ=4):
        size = self.psize - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        out = bytearray()
        for i, ch in enumerate(chunks):
            last = i == len(chunks) - 1
            out += struct.pack('>BBHHBB', typ, 1 if last else 0, len(ch) + 8, self.spid, self.pid % 256, 0) + ch
            self.pid += 1
        self.sock.sendall(out)

    def run(self):
        while True:
            typ, status, data = self.read_msg()
            if typ == 0x12:
                self.send(self.prelogin())
            elif typ == 0x10:
                if not self.login7(data):
                    return
            elif typ == 6:
                self.send(done(0xFD, 0x20))
            elif typ in (1, 3, 0x0E) and self.login:
                if status & 0x18:
                    self.db = self.login_db
                with LOCK:
                    self.out = bytearray()
                    try:
                        self.request(typ, data)
                    except SqlError as e:
                        self.error(e)
                        self.out += done(0xFD, 2)
                    except Exception as e:  # a state the code did not expect: report it, keep serving
                        self.error(SqlError('Internal error: %r' % e))
                        self.out += done(0xFD, 2)
                    save()
                    out = bytes(self.out)
                self.send(out)
            else:
                return

    # ---- login
    def prelogin(self):
        opts = [(0, bytes([9, 0, 0x05, 0x77, 0, 0])), (1, b'\x02'), (2, b'\x00'),
                (3, struct.pack('>I', self.spid)), (4, b'\x00')]
        off, head, body = 5 * len(opts) + 1, b'', b''
        for k, v in opts:
            head += struct.pack('>BHH', k, off + len(body), len(v))
            body += v
        return head + b'\xff' + body

    def login7(self, d):
        def field(i):
            off, n = struct.unpack_from('<HH', d, 36 + 4 * i)
            return d[off:off + 2 * n]
        user = field(1).decode('utf-16le')
        pw = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(2)).decode('utf-16le')
        dbname = field(8).decode('utf-16le') or 'master'
        psize = struct.unpack_from('<I', d, 8)[0]
        ext = d[27] & 0x10
        out = bytearray()
        name = self.inst['Name']
        with LOCK:
            logins = self.inst['Logins']
            key = ckey(logins, user) if user else None
            dbkey = ckey(self.inst['Databases'], dbname)
            if key is None or logins[key].get('Password') != pw:
                out += message(0xAA, 18456, "Login failed for user '%s'." % user, 14, name)
            elif dbkey is None:
                out += message(0xAA, 4060, 'Cannot open database "%s" requested by the login. The login failed.'
                               % dbname, 11, name)
        if out:
            self.send(bytes(out + done(0xFD, 2)))
            return False
        self.login, self.db = key, dbkey
        self.login_db = dbkey
        if 512 <= psize <= 32767:
            new_size = psize
        else:
            new_size = 4096
        out += envchange(1, dbkey, 'master')
        out += message(0xAB, 5701, "Changed database context to '%s'." % dbkey, 0, name)
        out += envchange(7, COLLATION, b'')
        prog = bvar('Microsoft SQL Server')
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + prog + bytes([9, 0, 0x05, 0x77])
        out += b'\xad' + struct.pack('<H', len(ack)) + ack
        out += envchange(4, str(new_size), str(self.psize))
        if ext:
            out += b'\xae\xff'
        out += done(0xFD, 0)
        self.send(bytes(out))
        self.psize = new_size
        return True

    # ---- output helpers
    def error(self, e):
        self.out += message(0xAA, e.num, e.msg, e.sev, self.inst['Name'], e.state)

    def info(self, text, num=0):
        self.out += message(0xAB, num, text, 0, self.inst['Name'])

    def rows(self, cols, rows, tok=0xFD):
        self.out += resultset(cols, rows) + done(tok, 1, len(rows), 0xC1)

    # ---- requests
    def request(self, typ, data):
        r = Reader(data)
        if len(data) >= 4:
            total = struct.unpack_from('<I', data)[0]
            if 4 <= total <= len(data) and (total == 4 or total >= 10):
                r.p = total
        if typ == 1:
            self.batch(data[r.p:].decode('utf-16le'))
            self.out += done(0xFD, 0)
        elif typ == 3:
            self.rpc(r)
        else:
            self.out += done(0xFD, 0)

    def batch(self, text, tok=0xFD):
        """Runs a batch; each statement's DONE carries the 'more' bit. Errors stop the batch."""
        try:
            if re.match(r'\s*create\s+proc(edure)?\b', normalize(text), re.I):
                self.create_proc(text.strip())
                self.out += done(tok, 1)
                return
            for stmt in split_top(normalize(text), ';'):
                if stmt:
                    self.statement(stmt, tok)
        except SqlError as e:
            self.error(e)
            self.out += done(tok, 3)
            if tok == 0xFF:
                raise Handled()

    def rpc(self, r):
        n = r.un('H')
        name = {10: 'sp_executesql', 12: 'sp_prepexec', 13: 'sp_execute'}.get(r.un('H'), '?') \
            if n == 0xFFFF else r.take(2 * n).decode('utf-16le')
        r.un('H')
        params = []
        while r.more() and r.d[r.p] not in (0x80, 0xFF):
            pname = r.bvar()
            status = r.un('B')
            tinfo, ti = read_typeinfo(r)
            params.append(Param(pname.lstrip('@').lower() or None, read_value(r, ti), bool(status & 1), ti, tinfo))
        try:
            if name.lower() in ('sp_executesql', 'sys.sp_executesql'):
                stmt = params[0].value if params else ''
                values = {p.name: p.value for p in params[2:] if p.name}
                self.batch(substitute(stmt or '', values), 0xFF)
                status = 0
            else:
                status = self.call(name, params)
        except Handled:
            self.out += done(0xFE, 2)
            return
        except SqlError as e:
            self.error(e)
            self.out += done(0xFE, 2)
            return
        self.out += b'\x79' + struct.pack('<i', status or 0)
        for i, p in enumerate(params):
            if p.output:
                v = enc_param(p.ti, p.value)
                v = enc_param(p.ti, None) if v is None else v
                if v is None:
                    continue
                self.out += b'\xac' + struct.pack('<H', i) + bvar('@' + p.name) + b'\x01' + \
                    struct.pack('<IH', 0, 1) + p.tinfo + v
        self.out += done(0xFE, 0)

    # ---- database objects
    def database(self, name=None):
        return cget(self.inst['Databases'], name or self.db,
                    "Database '%s' does not exist. Make sure that the name is entered correctly." % (name or self.db),
                    911)

    def table(self, name, need=True):
        p = [x for x in split_dots(name)]
        p = [unq(x) for x in p]
        db = self.database(p[0] if len(p) == 3 and p[0] else None)
        key = ckey(db['Tables'], p[-1])
        if key is None:
            if need:
                raise SqlError("Invalid object name '%s'." % name, 208)
            return db, None
        return db, db['Tables'][key]

    def exists(self, db, xtype, name):
        xtype, tables = xtype.upper(), db['Tables'].values()
        if xtype == 'P':
            return ckey(db['Procedures'], name) is not None
        if xtype == 'U':
            return ckey(db['Tables'], name) is not None
        if xtype == 'D':
            return any(same((c.get('DRIDefault') or {}).get('Name'), name) for t in tables
                       for c in t['Columns'].values())
        if xtype == 'TR':
            return any(ckey(t.get('Triggers', {}), name) for t in tables)
        types = {'PK': 1, 'UQ': 2, 'F': 3}
        return any(k.get('Type') == types.get(xtype) and same(k.get('Name'), name)
                   for t in tables for k in t['Keys'].values())

    # ---- statements
    def statement(self, s, tok=0xFD):
        for pattern, fn in STATEMENTS:
            m = re.fullmatch(pattern, s, re.I | re.S)
            if m:
                return fn(self, m, tok)
        raise SqlError('Unsupported statement: %s' % s, 50000)

    def st_use(self, m, tok):
        db = self.database(unq(m.group(1)))
        if db['Name'] != self.db:
            self.out += envchange(1, db['Name'], self.db)
        self.db = db['Name']
        self.info("Changed database context to '%s'." % self.db, 5701)
        self.out += done(tok, 1)
        if m.group(2):
            self.statement(m.group(2).strip(), tok)

    def st_if_exists(self, m, tok):
        if self.exists(self.database(), m.group(1), m.group(2).replace("''", "'")):
            self.statement(m.group(3), tok)
        else:
            self.out += done(tok, 1)

    def st_if_objprop(self, m, tok):
        name = unq(split_dots(m.group(1).replace("''", "'"))[-1])
        prop = m.group(2).lower()
        kind = {'isprocedure': 'P', 'isusertable': 'U'}.get(prop)
        if kind is None:
            raise SqlError('Unsupported object property %s.' % m.group(2))
        if self.exists(self.database(), kind, name):
            self.statement(m.group(3), tok)
        else:
            self.out += done(tok, 1)

    def st_select_expr(self, m, tok):
        cols, row = [], []
        for item in split_top(m.group(1)):
            mm = re.fullmatch(r'(.+?)(?:\s+as)?\s+(%s)' % ID, item, re.I)
            expr, alias = (mm.group(1), unq(mm.group(2))) if mm and not re.fullmatch(r'\w+\s*\(.*\)', item) else \
                (item, '')
            e = expr.strip().lower().replace(' ', '')
            inst = self.inst
            vals = {"@@servername": inst['Name'], "@@version": 'Microsoft SQL Server 2005 - ' + VERSION,
                    "@@spid": self.spid, "db_name()": self.db, "serverproperty('isclustered')": 0,
                    "serverproperty('servername')": inst['Name'], "serverproperty('productversion')": VERSION,
                    "serverproperty('machinename')": inst['Address'],
                    "serverproperty('instancename')": inst['Name'].split('\\')[-1],
                    "suser_sname()": self.login, "system_user": self.login}
            if e in vals:
                row.append(vals[e])
            else:
                row.append(lit(expr))
            cols.append((alias, None))
        self.rows(cols, [row], tok)

    def st_select(self, m, tok):
        top, items, tname, where = m.group(1), m.group(2), m.group(3), m.group(4)
        db, t = self.table(tname)
        rows = [r for r in t['Rows'] if self.match(t, r, where)]
        if top is not None:
            rows = rows[:int(top)]
        cols, getters = [], []
        colnames = list(t['Columns'])
        for item in split_top(items):
            mm = re.fullmatch(r'(.+?)(?:(?:\s+as)?\s+(%s))?' % ID, item, re.I | re.S)
            expr, alias = mm.group(1).strip(), unq(mm.group(2) or '')
            cm = re.fullmatch(r'cast\s*\(\s*(%s)\s+as\s+(\w+)(?:\s*\([^)]*\))?\s*\)' % ID, expr, re.I)
            if re.fullmatch(r'count\s*\(\s*(\*|1)\s*\)', expr, re.I):
                return self.rows([(alias, 'i4')], [[len(rows)]], tok)
            if expr == '*':
                for c in colnames:
                    cols.append((c, self.coltype(t['Columns'][c])))
                    getters.append(lambda r, c=c: r.get(c))
            elif cm:
                col = cget(t['Columns'], unq(cm.group(1)), "Invalid column name '%s'." % unq(cm.group(1)), 207)
                typ = cm.group(2).lower()
                conv = {'int': int, 'bigint': int, 'smallint': int, 'float': float, 'bit': bool}.get(typ, str)
                cols.append((alias, {'bigint': 'i8', 'int': 'i4', 'smallint': 'i4', 'float': 'flt',
                                     'bit': 'bit'}.get(typ, 'nv')))
                getters.append(lambda r, c=col['Name'], conv=conv: None if r.get(c) is None else conv(r.get(c)))
            else:
                col = cget(t['Columns'], unq(expr), "Invalid column name '%s'." % unq(expr), 207)
                cols.append((alias or col['Name'], self.coltype(col)))
                getters.append(lambda r, c=col['Name']: r.get(c))
        self.rows(cols, [[g(r) for g in getters] for r in rows], tok)

    @staticmethod
    def coltype(col):
        t = (col.get('Datatype') or '').lower()
        return {'int': 'i4', 'smallint': 'i4', 'tinyint': 'i4', 'bigint': 'i8', 'bit': 'bit', 'float': 'flt',
                'real': 'flt', 'varbinary': 'vb', 'binary': 'vb'}.get(t)

    def match(self, t, row, where):
        if not where:
            return True
        for cond in re.split(r'\s+and\s+', where, flags=re.I):
            m = re.fullmatch(r'(%s)\s*=\s*(%s)' % (ID, LIT), cond.strip(), re.I | re.S)
            if not m:
                raise SqlError('Unsupported condition: %s' % cond)
            col = cget(t['Columns'], unq(m.group(1)), "Invalid column name '%s'." % unq(m.group(1)), 207)
            if not same(row.get(col['Name']), lit(m.group(2))):
                return False
        return True

    def st_update(self, m, tok):
        db, t = self.table(m.group(1))
        sets = []
        for a in split_top(m.group(2)):
            mm = re.fullmatch(r'(%s)\s*=\s*(.+)' % ID, a, re.S)
            if not mm:
                raise SqlError('Unsupported assignment: %s' % a)
            col = cget(t['Columns'], unq(mm.group(1)), "Invalid column name '%s'." % unq(mm.group(1)), 207)
            src = mm.group(2).strip()
            ref = ckey(t['Columns'], unq(src)) if re.fullmatch(ID, src) and src.lower() != 'null' else None
            sets.append((col, ref, None if ref else coerce(col, lit(src))))
        rows = [r for r in t['Rows'] if self.match(t, r, m.group(3))]
        for r in rows:
            new = {c['Name']: (r.get(ref) if ref else v) for c, ref, v in sets}
            r.update(new)
        self.out += done(tok, 1, len(rows), 0xC5)

    def st_add_default(self, m, tok):
        db, t = self.table(m.group(1))
        name, value, colname = unq(m.group(2)), m.group(3).strip(), unq(m.group(4))
        col = cget(t['Columns'], colname, "Invalid column name '%s'." % colname, 1752)
        if (col.get('DRIDefault') or {}).get('Name'):
            raise SqlError("Column already has a DEFAULT bound to it. Could not create constraint or index. "
                           "See previous errors.", 1781)
        if self.exists(db, 'D', name) or any(same(k, name) for k in t['Keys']):
            raise SqlError("There is already an object named '%s' in the database." % name, 2714)
        lit(value)
        col['DRIDefault'] = {'Name': name, 'Text': value if value.startswith('(') else '(%s)' % value}
        self.out += done(tok, 1)

    def st_add_fk(self, m, tok):
        db, t = self.table(m.group(1))
        name = unq(m.group(2))
        cols = [cget(t['Columns'], unq(c), "Invalid column name '%s'." % unq(c), 1769)['Name']
                for c in split_top(m.group(3))]
        rdb, rt = self.table(m.group(4))
        rcols = [cget(rt['Columns'], unq(c), "Invalid column name '%s'." % unq(c), 1770)['Name']
                 for c in split_top(m.group(5))] if m.group(5) else \
            [k for key in rt['Keys'].values() if key.get('Type') == 1 for k in key['KeyColumns']]
        if ckey(t['Keys'], name) or self.exists(db, 'D', name):
            raise SqlError("There is already an object named '%s' in the database." % name, 2714)
        t['Keys'][name] = {'Name': name, 'Type': 3, 'Clustered': False, 'KeyColumns': cols,
                           'ReferencedTable': rt['Name'], 'ReferencedColumns': rcols}
        self.out += done(tok, 1)

    def st_drop_constraint(self, m, tok):
        db, t = self.table(m.group(1))
        name = unq(m.group(2))
        for col in t['Columns'].values():
            if same((col.get('DRIDefault') or {}).get('Name'), name):
                col['DRIDefault'] = {'Name': None, 'Text': None}
                break
        else:
            key = ckey(t['Keys'], name)
            if key is None:
                raise SqlError("'%s' is not a constraint." % name, 3728)
            del t['Keys'][key]
        self.out += done(tok, 1)

    def create_proc(self, text):
        m = re.match(r'\s*create\s+proc(?:edure)?\s+' + NAME, normalize(text), re.I)
        p = [unq(x) for x in split_dots(m.group(1))]
        db = self.database(p[0] if len(p) == 3 and p[0] else None)
        if ckey(db['Procedures'], p[-1]):
            raise SqlError("There is already an object named '%s' in the database." % p[-1], 2714)
        db['Procedures'][p[-1]] = {'Name': p[-1], 'Text': text, 'ExecCount': 0}

    def st_drop_proc(self, m, tok):
        for name in split_top(m.group(1)):
            p = [unq(x) for x in split_dots(name)]
            db = self.database(p[0] if len(p) == 3 and p[0] else None)
            key = ckey(db['Procedures'], p[-1])
            if key is None:
                raise SqlError("Cannot drop the procedure '%s', because it does not exist or you do not have "
                               "permission." % p[-1], 3701, 11)
            del db['Procedures'][key]
        self.out += done(tok, 1)

    def st_exec(self, m, tok):
        params = []
        for a in (split_top(m.group(2)) if m.group(2) and m.group(2).strip() else []):
            mm = re.fullmatch(r'(?:@(\w+)\s*=\s*)?(.+?)(\s+out(?:put)?)?', a, re.I | re.S)
            if not mm:
                raise SqlError('Unsupported argument: %s' % a)
            v = mm.group(2).strip()
            if v.lower() == 'default':
                continue
            if v.startswith('@'):
                val = None
            elif re.fullmatch(r'[A-Za-z_][\w.]*', v) and v.lower() != 'null':
                val = v
            else:
                val = lit(v)
            params.append(Param((mm.group(1) or '').lower() or None, val, bool(mm.group(3))))
        self.call(m.group(1), params, tok)
        self.out += done(tok, 1)

    # ---- procedures
    def call(self, name, params, tok=0xFF):
        p = [unq(x) for x in split_dots(name)]
        proc, dbname = p[-1], (p[0] if len(p) >= 3 and p[0] else None)
        sysp = SYSPROCS.get(proc.lower())
        if sysp:
            names, fn = sysp
            args, i = {}, 0
            for prm in params:
                if prm.name:
                    args[prm.name] = prm
                elif i < len(names):
                    args[names[i]] = prm
                    i += 1
            self.args, self.tok, self.proc = args, tok, name.strip()
            return fn(self, dbname) or 0
        db = self.database(dbname)
        key = ckey(db['Procedures'], proc)
        if key is None and proc.lower().startswith('sp_'):
            db = self.inst['Databases'].get('master', db)
            key = ckey(db['Procedures'], proc)
        if key is None:
            raise SqlError("Could not find stored procedure '%s'." % name.strip(), 2812)
        db['Procedures'][key]['ExecCount'] = db['Procedures'][key].get('ExecCount', 0) + 1
        return 0

    def arg(self, name, default=None):
        p = self.args.get(name)
        return default if p is None or p.value is None else p.value

    def need(self, name):
        v = self.arg(name)
        if v is None:
            raise SqlError("Procedure expects parameter '@%s', which was not supplied." % name, 201)
        return v

    def sp_stub_state(self, _):
        op = str(self.need('op')).lower()
        if op == 'instance':
            return self.rows([('value', 'nvmax')], [[json.dumps(self.inst['Name'])]], self.tok)
        try:
            path = json.loads(self.arg('path') or '[]')
        except ValueError:
            raise SqlError('sp_stub_state: @path is not JSON.')
        if not isinstance(path, list):
            raise SqlError('sp_stub_state: @path must be a JSON array.')

        def step(node, k, i):
            if isinstance(node, dict) and isinstance(k, str):
                key = ckey(node, k)
                if key is not None:
                    return key
            elif isinstance(node, list) and isinstance(k, int) and not isinstance(k, bool) and 0 <= k < len(node):
                return k
            raise SqlError('sp_stub_state: path %s not found.' % json.dumps(path[:i + 1]))
        node = self.inst
        for i, k in enumerate(path[:-1] if op in ('set', 'remove') else path):
            node = node[step(node, k, i)]
        if op == 'get':
            result = node
        elif op == 'keys':
            if isinstance(node, dict):
                result = list(node)
            elif isinstance(node, list):
                result = list(range(len(node)))
            else:
                raise SqlError('sp_stub_state: %s is not a collection.' % json.dumps(path))
        elif op in ('set', 'remove'):
            if not path:
                raise SqlError('sp_stub_state: %s needs a path.' % op)
            k = path[-1]
            if op == 'remove':
                del node[step(node, k, len(path) - 1)]
            else:
                try:
                    value = json.loads(self.arg('value') if self.arg('value') is not None else 'null')
                except ValueError:
                    raise SqlError('sp_stub_state: @value is not JSON.')
                if isinstance(node, dict) and isinstance(k, str):
                    old = ckey(node, k)
                    if old is not None and old != k:
                        items = [(k if x == old else x, value if x == old else v) for x, v in node.items()]
                        node.clear()
                        node.update(items)
                    else:
                        node[k] = value
                elif isinstance(node, list) and isinstance(k, int) and 0 <= k <= len(node):
                    if k == len(node):
                        node.append(value)
                    else:
                        node[k] = value
                else:
                    raise SqlError('sp_stub_state: cannot set %s.' % json.dumps(path))
            result = None
        else:
            raise SqlError("sp_stub_state: unknown op '%s'." % op)
        self.rows([('value', 'nvmax')], [[json.dumps(result)]], self.tok)

    def sp_grantdbaccess(self, dbname):
        db = self.database(dbname)
        login = str(self.need('loginame'))
        lkey = ckey(self.inst['Logins'], login)
        if lkey is None:
            raise SqlError("'%s' is not a valid login or you do not have permission." % login, 15007)
        user = str(self.arg('name_in_db', login))
        if ckey(db['Users'], user):
            raise SqlError("User, group, or role '%s' already exists in the current database." % user, 15023)
        db['Users'][user] = {'Name': user, 'Login': lkey, 'Roles': []}
        self.info("Granted database access to '%s'." % login)

    def sp_addrolemember(self, dbname):
        db = self.database(dbname)
        role, member = str(self.need('rolename')), str(self.need('membername'))
        user = cget(db['Users'], member, "User or role '%s' does not exist in this database." % member, 15410)
        if not any(same(r, role) for r in user.setdefault('Roles', [])):
            user['Roles'].append(role)
        self.info("'%s' added to role '%s'." % (member, role))

    def sp_add_agent_profile(self, _):
        profiles = self.inst['Replication']['AgentProfiles']
        name = str(self.need('profile_name'))
        agent_type = int(self.need('agent_type'))
        if any(same(p.get('Name'), name) and p.get('AgentType') == agent_type for p in profiles.values()):
            raise SqlError("The profile name '%s' already exists for the specified agent type." % name, 20612)
        pid = max([1000] + [int(k) for k in profiles if str(k).isdigit()]) + 1
        default = truthy(self.arg('default', 0))
        if default:
            for p in profiles.values():
                if p.get('AgentType') == agent_type:
                    p['Default'] = False
        profiles[str(pid)] = {'ProfileID': pid, 'Name': name, 'AgentType': agent_type,
                              'ProfileType': int(self.arg('profile_type', 1)),
                              'Description': self.arg('description'), 'Default': default, 'Parameters': {}}
        if 'profile_id' in self.args:
            self.args['profile_id'].value = pid

    def sp_change_agent_parameter(self, _):
        pid = str(self.need('profile_id'))
        prof = cget(self.inst['Replication']['AgentProfiles'], pid,
                    "The profile with ID %s does not exist." % pid, 20608)
        prof.setdefault('Parameters', {})[str(self.need('parameter_name'))] = str(self.need('parameter_value'))

    def sp_password(self, _):
        login = str(self.arg('loginame', self.login))
        lg = cget(self.inst['Logins'], login, "Cannot alter the login '%s', because it does not exist or you do "
                                              "not have permission." % login, 15151)
        old = self.arg('old')
        if old is not None and old != lg.get('Password'):
            raise SqlError('Old (current) password incorrect for user. The password was not changed.', 15211)
        lg['Password'] = str(self.arg('new', ''))
        self.info('Password changed.', 15478)

    def xp_servicecontrol(self, _):
        action, service = str(self.need('action')).upper(), str(self.need('service'))
        if not re.fullmatch(r'SQLServerAgent|SQLAgent\$\w+', service, re.I):
            raise SqlError("xp_servicecontrol: unknown service '%s'." % service, 22003)
        if action not in ('START', 'STOP', 'QUERYSTATE'):
            raise SqlError("xp_servicecontrol: unknown action '%s'." % action, 22003)
        if action != 'QUERYSTATE':
            self.inst['AgentRunning'] = action == 'START'
        state = 'Running.' if self.inst['AgentRunning'] else 'Stopped.'
        self.out += resultset([('Current Service State', 'nv')], [[state]]) + done(self.tok, 1, 1, 0xC1)

    def find_job(self, job_id, job_name):
        jobs = self.inst['Jobs']
        if job_id is not None:
            jid = str(job_id).strip().strip('{}').upper()
            for key, job in jobs.items():
                if str(job.get('JobID') or key).strip('{}').upper() == jid or key.strip('{}').upper() == jid:
                    return job
            raise SqlError("The specified @job_id ('%s') does not exist." % job_id, 14262)
        for job in jobs.values():
            if same(job.get('Name'), job_name):
                return job
        raise SqlError("The specified @job_name ('%s') does not exist." % job_name, 14262)

    def sp_start_job(self, _):
        job_id, job_name = self.arg('job_id'), self.arg('job_name')
        if job_id is None and job_name is None:
            raise SqlError('Supply either @job_id or @job_name to identify the job.', 14294)
        job = self.find_job(job_id, job_name)
        if not self.inst.get('AgentRunning'):
            raise SqlError('SQLServerAgent is not currently running so it cannot be notified of this action.',
                           22022)
        run_job(self.inst, job)
        self.info("Job '%s' started successfully." % job.get('Name'), 0)

    def sp_addmergearticle(self, dbname):
        db = self.database(dbname)
        pubname = str(self.need('publication'))
        pub = cget(db.get('MergePublications', {}), pubname, "The publication '%s' does not exist." % pubname,
                   20026)
        article, source = str(self.need('article')), str(self.arg('source_object', self.arg('article')))
        if ckey(db['Tables'], source) is None:
            raise SqlError("Source table '%s' does not exist in the current database." % source, 14027)
        arts = pub.setdefault('MergeArticles', {})
        if ckey(arts, article):
            raise SqlError("The article '%s' already exists in the publication '%s'." % (article, pubname), 20015)
        rng = lambda k: None if self.arg(k) is None else str(self.arg(k))
        pre = str(self.arg('pre_creation_cmd', 'drop')).lower()
        arts[article] = {'Name': article, 'Description': self.arg('description'),
                         'SourceObjectName': db['Tables'][ckey(db['Tables'], source)]['Name'],
                         'SourceObjectOwner': self.arg('source_owner', 'dbo'),
                         'ColumnTracking': truthy(self.arg('column_tracking', 'false')),
                         'AutoIdentityRange': truthy(self.arg('auto_identity_range', 'false')),
                         'IdentityRangeThreshold': int(self.arg('threshold', 0)),
                         'PublisherIdentityRangeSize': rng('pub_identity_range'),
                         'SubscriberIdentityRangeSize': rng('identity_range'),
                         'SubsetFilterClause': self.arg('subset_filterclause'),
                         'PreCreationMethod': {'none': 0, 'drop': 1, 'delete': 2, 'truncate': 3}.get(pre, 1),
                         'CreationScriptOptions': int(self.arg('schema_option', 0)) if
                         isinstance(self.arg('schema_option', 0), int) else 0}

    def distribution(self, dbname):
        dist = self.inst['Replication']['Distributor']
        if not dist.get('DistributorInstalled') or ckey(dist['DistributionDatabases'], dbname) is None:
            raise SqlError("Could not find stored procedure '%s'." % self.proc, 2812)

    def publications(self):
        pdb = str(self.need('publisher_db'))
        db = cget(self.inst['Databases'], pdb, "Database '%s' does not exist." % pdb, 911)
        pubname = self.arg('publication')
        return db, [p for p in db.get('MergePublications', {}).values()
                    if pubname is None or same(p.get('Name'), pubname)]

    def job_name(self, job_id):
        key = ckey(self.inst['Jobs'], job_id) if job_id else None
        return self.inst['Jobs'][key].get('Name') if key else None

    def sp_replmonitorhelppublication(self, dbname):
        self.distribution(dbname or self.db)
        db, pubs = self.publications()
        rows = [[db['Name'], p['Name'], 2, p.get('SnapshotStatus', 0), self.job_name(p.get('SnapshotJobID'))]
                for p in pubs]
        self.rows([('publisher_db', 'nv'), ('publication', 'nv'), ('publication_type', 'i4'), ('status', 'i4'),
                   ('snapshot_agentname', 'nv')], rows, self.tok)

    def sp_replmonitorhelpsubscription(self, dbname):
        self.distribution(dbname or self.db)
        db, pubs = self.publications()
        rows = [[s.get('MergeStatus', 0), s.get('Subscriber'), s.get('SubscriptionDB'), db['Name'], p['Name'], 2,
                 self.job_name(s.get('MergeJobID'))]
                for p in pubs for s in p.get('MergeSubscriptions', {}).values()]
        self.rows([('status', 'i4'), ('subscriber', 'nv'), ('subscriber_db', 'nv'), ('publisher_db', 'nv'),
                   ('publication', 'nv'), ('publication_type', 'i4'), ('mergeagentname', 'nv')], rows, self.tok)

    def sp_helppublication_snapshot(self, dbname):
        db = self.database(dbname)
        pubname = str(self.need('publication'))
        pub = cget(db.get('MergePublications', {}), pubname, "The publication '%s' does not exist." % pubname,
                   20026)
        key = ckey(self.inst['Jobs'], pub['SnapshotJobID']) if pub.get('SnapshotJobID') else None
        rows = []
        if key:
            job = self.inst['Jobs'][key]
            sched = next(iter((job.get('JobSchedules') or {}).values()), None) or {}
            rows.append([1, job.get('Name'), job.get('JobID') or key, sched.get('Name'),
                         (sched.get('Schedule') or {}).get('FrequencyType')])
        self.rows([('id', 'i4'), ('name', 'nv'), ('job_id', 'nv'), ('schedule_name', 'nv'),
                   ('frequency_type', 'i4')], rows, self.tok)


class Handled(Exception):
    """An error already written to the output inside sp_executesql."""


def run_job(inst, job):
    """Runs a job at once: its publication's snapshot or its subscription's merge ends SUCCEEDED (2)."""
    ok = True
    kind = (job.get('Kind') or '').lower()
    if kind in ('snapshot', 'merge'):
        db = inst['Databases'].get(ckey(inst['Databases'], job.get('PublisherDB') or '') or '', {})
        pubs = db.get('MergePublications', {})
        pub = pubs.get(ckey(pubs, job.get('Publication') or '') or '')
        if pub is None:
            ok = False
        elif kind == 'snapshot':
            pub['SnapshotStatus'] = 2
            pub['SnapshotRuns'] = pub.get('SnapshotRuns', 0) + 1
        else:
            sub = next((s for s in pub.get('MergeSubscriptions', {}).values()
                        if same(s.get('Subscriber'), job.get('Subscriber'))
                        and same(s.get('SubscriptionDB'), job.get('SubscriberDB'))), None)
            if sub is None:
                ok = False
            else:
                sub['MergeStatus'] = 2
                sub['MergeRuns'] = sub.get('MergeRuns', 0) + 1
    job['Runs'] = job.get('Runs', 0) + 1
    job['LastRunOutcome'] = 'Succeeded' if ok else 'Failed'


STATEMENTS = [
    (r'use\s+(%s)\s*(.*)' % ID, Conn.st_use),
    (r"if\s+exists\s*\(\s*select\s+\*\s+from\s+(?:%s\s*\.\s*)?sysobjects\s+where\s+xtype\s*=\s*N?'(\w+)'\s+and\s+"
     r"name\s*=\s*N?'((?:[^']|'')*)'\s*\)\s*(.+)" % ID, Conn.st_if_exists),
    (r"if\s+exists\s*\(\s*select\s+\*\s+from\s+(?:%s\s*\.\s*)?sysobjects\s+where\s+id\s*=\s*object_id\s*\(\s*"
     r"N?'((?:[^']|'')*)'\s*\)\s+and\s+objectproperty\s*\(\s*id\s*,\s*N?'(\w+)'\s*\)\s*=\s*1\s*\)\s*(.+)" % ID,
     Conn.st_if_objprop),
    (r'select\s+(?:top\s+(\d+)\s+)?(.+?)\s+from\s+%s(?:\s+where\s+(.+))?' % NAME, Conn.st_select),
    (r'select\s+((?:(?!\bfrom\b).)+)', Conn.st_select_expr),
    (r'update\s+%s\s+set\s+(.+?)(?:\s+where\s+(.+))?' % NAME, Conn.st_update),
    (r'alter\s+table\s+%s\s+(?:with\s+(?:no)?check\s+)?add\s+constraint\s+(%s)\s+default\s*(.+?)\s+for\s+(%s)'
     % (NAME, ID, ID), Conn.st_add_default),
    (r'alter\s+table\s+%s\s+(?:with\s+(?:no)?check\s+)?add\s+constraint\s+(%s)\s+foreign\s+key\s*\((.+?)\)\s*'
     r'references\s+%s\s*(?:\((.+?)\))?' % (NAME, ID, NAME), Conn.st_add_fk),
    (r'alter\s+table\s+%s\s+drop\s+constraint\s+(%s)' % (NAME, ID), Conn.st_drop_constraint),
    (r'drop\s+proc(?:edure)?\s+(.+)', Conn.st_drop_proc),
    (r'(?:exec(?:ute)?\s+|(?=(?:%s\s*\.\s*)*\[?(?:sp|xp)_))%s(?:\s+(.*))?' % (ID, NAME),
     Conn.st_exec),
]

SYSPROCS = {
    'sp_stub_state': (['op', 'path', 'value'], Conn.sp_stub_state),
    'sp_grantdbaccess': (['loginame', 'name_in_db'], Conn.sp_grantdbaccess),
    'sp_addrolemember': (['rolename', 'membername'], Conn.sp_addrolemember),
    'sp_add_agent_profile': (['profile_id', 'profile_name', 'agent_type', 'profile_type', 'description', 'default'],
                             Conn.sp_add_agent_profile),
    'sp_change_agent_parameter': (['profile_id', 'parameter_name', 'parameter_value'],
                                  Conn.sp_change_agent_parameter),
    'sp_password': (['old', 'new', 'loginame'], Conn.sp_password),
    'xp_servicecontrol': (['action', 'service'], Conn.xp_servicecontrol),
    'sp_start_job': (['job_name', 'job_id'], Conn.sp_start_job),
    'sp_addmergearticle': (['publication', 'article', 'source_object', 'type', 'description'],
                           Conn.sp_addmergearticle),
    'sp_replmonitorhelppublication': (['publisher', 'publisher_db', 'publication', 'publication_type'],
                                      Conn.sp_replmonitorhelppublication),
    'sp_replmonitorhelpsubscription': (['publisher', 'publisher_db', 'publication', 'publication_type', 'mode'],
                                       Conn.sp_replmonitorhelpsubscription),
    'sp_helppublication_snapshot': (['publication'], Conn.sp_helppublication_snapshot),
}


# ---------------------------------------------------------------- seed
# seed.json holds the databases every instance has once ("Databases"; columns 'Name type[(length)] [identity]
# [primary key] [not null] [constraint DF_x default (v)]', rows as lists in column order, "$RegionId" standing for
# the instance's RegionId), then per instance its address, logins and the rows that differ ("Rows": {"Db.Table": rows}).
SEED_TYPES = {'int': (4, 10, 0), 'datetime': (8, 23, 3), 'nvarchar': (0, 0, 0)}
SEED_COLUMN = r'(\w+) (\w+)(?:\((\d+)\))?( identity)?( primary key)?( not null)?(?: constraint (\w+) default (.+))?'
SEED_FK = r'foreign key \((.+)\) references (\w+) \((.+)\)'


def seed_table(name, t, rows, region):
    cols, pk = {}, []
    for spec in t['Columns']:
        cname, dtype, length, ident, prim, notnull, dfname, dftext = re.fullmatch(SEED_COLUMN, spec).groups()
        size, prec, scale = SEED_TYPES[dtype]
        cols[cname] = {'Name': cname, 'Datatype': dtype, 'Length': int(length or size), 'NumericPrecision': prec,
                       'NumericScale': scale, 'Identity': bool(ident), 'IdentitySeed': int(bool(ident)),
                       'IdentityIncrement': int(bool(ident)), 'AllowNulls': not (ident or prim or notnull),
                       'IsRowGuidCol': False, 'DRIDefault': {'Name': dfname, 'Text': dftext}}
        pk += [cname] if prim else []
    keys = {'PK_' + name: {'Name': 'PK_' + name, 'Type': 1, 'Clustered': True, 'KeyColumns': pk,
                           'ReferencedTable': None, 'ReferencedColumns': []}} if pk else {}
    for kname, spec in t.get('Keys', {}).items():
        kcols, ref, refcols = re.fullmatch(SEED_FK, spec).groups()
        keys[kname] = {'Name': kname, 'Type': 3, 'Clustered': False, 'KeyColumns': kcols.split(', '),
                       'ReferencedTable': ref, 'ReferencedColumns': refcols.split(', ')}
    return {'Name': name, 'Owner': 'dbo', 'Columns': cols, 'Keys': keys,
            'Indexes': {n: {'Name': n, 'IndexedColumns': list(c)} for n, c in t.get('Indexes', {}).items()},
            'Triggers': {}, 'Rows': [dict(zip(cols, (region if v == '$RegionId' else v for v in r))) for r in rows]}


def expand_seed(seed):
    """The full state tree from the compact seed."""
    folder, instances = seed['DataFolder'] + '\\', {}
    for iname, i in seed['Instances'].items():
        dbs = {}
        for db, d in seed['Databases'].items():
            dbs[db] = {'Name': db, 'CompatibilityLevel': d['CompatibilityLevel'], 'EnableMergePublishing': False,
                       'DBFiles': [{'Name': db, 'PhysicalName': folder + db + '.mdf', 'Size': 3, 'FileGrowthType': 1,
                                    'FileGrowth': 10, 'PrimaryFile': True}],
                       'LogFiles': [{'Name': db + '_log', 'PhysicalName': folder + db + '_log.ldf', 'Size': 1,
                                     'FileGrowthType': 1, 'FileGrowth': 10}],
                       'Users': {u: {'Name': u, 'Login': u, 'Roles': list(r)} for u, r in d.get('Users', {}).items()},
                       'Procedures': {p: {'Name': p, 'Text': text, 'ExecCount': 0}
                                      for p, text in d.get('Procedures', {}).items()},
                       'Tables': {tn: seed_table(tn, t, i.get('Rows', {}).get(db + '.' + tn, t.get('Rows', [])),
                                                 i.get('RegionId')) for tn, t in d.get('Tables', {}).items()},
                       'MergePublications': {}}
        instances[iname] = {'Name': iname, 'Address': i['Address'], 'Port': i['Port'],
                            'Logins': {n: {'Password': pw} for n, pw in i['Logins'].items()},
                            'AgentRunning': i['AgentRunning'], 'Databases': dbs, 'Jobs': {},
                            'Replication': {'Distributor': {'DistributorInstalled': False, 'DistributionServer': None,
                                                            'DistributorPassword': None, 'DistributionDatabases': {},
                                                            'DistributionPublishers': {}},
                                            'RegisteredSubscribers': {}, 'AgentProfiles': {}}}
    return {'Instances': instances}


# ---------------------------------------------------------------- network
def serve_conn(sock, inst_key):
    try:
        sock.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)
        Conn(sock, inst_key).run()
    except (OSError, ConnectionError, struct.error, UnicodeDecodeError):
        pass
    finally:
        sock.close()


def accept_loop(lsock, inst_key):
    while True:
        sock, _ = lsock.accept()
        threading.Thread(target=serve_conn, args=(sock, inst_key), daemon=True).start()


def browser_loop(usock, address):
    while True:
        data, peer = usock.recvfrom(4096)
        if not data or data[0] not in (2, 3, 4):
            continue
        wanted = data[1:].split(b'\0')[0].decode('ascii', 'replace').strip().lower() if data[0] == 4 else None
        with LOCK:
            text = ''.join('ServerName;%s;InstanceName;%s;IsClustered;No;Version;%s;tcp;%d;;'
                           % (i['Address'], i['Name'].split('\\')[-1], VERSION, i['Port'])
                           for i in STATE['Instances'].values() if i['Address'] == address
                           and (wanted is None or i['Name'].split('\\')[-1].lower() == wanted))
        if text:
            body = text.encode('ascii')
            usock.sendto(b'\x05' + struct.pack('<H', len(body)) + body, peer)


def main():
    global STATE, STATE_PATH
    ap = argparse.ArgumentParser(description='Stand-in SQL Server instances.')
    ap.add_argument('--seed', required=True)
    ap.add_argument('--state', required=True)
    a = ap.parse_args()
    with open(a.seed, encoding='utf-8') as f:
        STATE = expand_seed(json.load(f))
    STATE_PATH = os.path.abspath(a.state)
    with LOCK:
        save()
    udp_bound = set()
    for key, inst in STATE['Instances'].items():
        ls = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        ls.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        ls.bind((inst['Address'], int(inst['Port'])))
        ls.listen(64)
        threading.Thread(target=accept_loop, args=(ls, key), daemon=True).start()
        if inst['Address'] not in udp_bound:
            us = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
            us.bind((inst['Address'], 1434))
            udp_bound.add(inst['Address'])
            threading.Thread(target=browser_loop, args=(us, inst['Address']), daemon=True).start()
    stop = threading.Event()
    for sig in (signal.SIGTERM, signal.SIGINT):
        signal.signal(sig, lambda *_: stop.set())
    print('ready', flush=True)
    while not stop.wait(1):
        pass


if __name__ == '__main__':
    main()
