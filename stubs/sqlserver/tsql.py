"""The T-SQL part of the Microsoft SQL Server stand-in (see sqlserver.py): a small interpreter for the statements that
the project and its scripts send, run against the server's own state (configuration options, databases, logins, users,
roles, grants, schemas, tables with their rows, procedures). Python 3 standard library only."""
import os
import re
import shlex
import socket
import threading

SYSTEM_DATABASES = ["master", "tempdb", "model", "msdb"]
KEYWORDS = set("""ADD ALTER AND AS ASC BEGIN BETWEEN BY CASE CLOSE COMMIT CREATE CROSS CURSOR DEALLOCATE DECLARE DELETE
DESC DISTINCT DROP ELSE END EXEC EXECUTE EXISTS FETCH FOR FROM GO GRANT GROUP HAVING IF IN INNER INSERT INTO IS JOIN
LEFT LIKE NOT NULL ON OPEN OR ORDER PRINT PROC PROCEDURE RECONFIGURE RETURN ROLLBACK SELECT SET TABLE THEN TO TOP
TRAN TRANSACTION UNION UPDATE USE VALUES WHEN WHERE WHILE WITH""".split())
AGGREGATES = {"COUNT", "MAX"}
CHAR_TYPES = {"char", "varchar", "nchar", "nvarchar"}


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        super().__init__(message)
        self.number, self.message, self.severity = number, message, severity


# ---------------------------------------------------------------------------------------------------------- lexer
TOKEN = re.compile(r"""
    (?P<ws>\s+|--[^\n]*|/\*.*?\*/)
  | (?P<str>N?'(?:[^']|'')*')
  | (?P<num>\d+(?:\.\d+)?)
  | (?P<sysvar>@@\w+)
  | (?P<var>@\w+)
  | (?P<bid>\[(?:[^\]]|\]\])*\])
  | (?P<qid>"[^"]*")
  | (?P<id>[\#\w][\#\w$]*)
  | (?P<op><>|!=|<=|>=|::|[-+*/%=<>(),.;])
""", re.S | re.X)


class Tok:
    def __init__(self, kind, value, quoted=False):
        self.kind, self.value, self.quoted = kind, value, quoted

    def is_kw(self, *words):
        return self.kind == "id" and not self.quoted and self.value.upper() in words


def tokenize(text):
    tokens, pos = [], 0
    while pos < len(text):
        m = TOKEN.match(text, pos)
        if not m:
            raise SqlError(102, "Incorrect syntax near '%s'." % text[pos:pos + 10])
        pos = m.end()
        kind = m.lastgroup
        value = m.group(kind)
        if kind == "ws":
            continue
        if kind == "str":
            tokens.append(Tok("str", value[value.index("'") + 1:-1].replace("''", "'")))
        elif kind == "num":
            tokens.append(Tok("num", float(value) if "." in value else int(value)))
        elif kind == "bid":
            tokens.append(Tok("id", value[1:-1].replace("]]", "]"), True))
        elif kind == "qid":
            tokens.append(Tok("id", value[1:-1], True))
        else:
            tokens.append(Tok(kind, value))
    tokens.append(Tok("eof", None))
    return tokens


# --------------------------------------------------------------------------------------------------------- parser
class Parser:
    def __init__(self, text):
        self.toks = tokenize(text)
        self.i = 0

    @property
    def tok(self):
        return self.toks[self.i]

    def peek(self, n=1):
        return self.toks[min(self.i + n, len(self.toks) - 1)]

    def next(self):
        t = self.toks[self.i]
        self.i += 1
        return t

    def error(self):
        near = self.tok.value if self.tok.kind != "eof" else "end of batch"
        return SqlError(102, "Incorrect syntax near '%s'." % near, 15)

    def accept(self, *words):
        if self.tok.is_kw(*words):
            return self.next()
        return None

    def accept_op(self, op):
        if self.tok.kind == "op" and self.tok.value == op:
            return self.next()
        return None

    def expect(self, *words):
        if not self.tok.is_kw(*words):
            raise self.error()
        return self.next()

    def expect_op(self, op):
        if not self.accept_op(op):
            raise self.error()

    def name(self):
        if self.tok.kind != "id" or (not self.tok.quoted and self.tok.value.upper() in KEYWORDS):
            raise self.error()
        return self.next().value

    def dotted(self):
        parts = [self.name()]
        while self.accept_op("."):
            parts.append(self.name())
        return parts

    # statements
    def batch(self):
        stmts = []
        while self.tok.kind != "eof":
            if self.accept_op(";"):
                continue
            if not stmts and self.tok.kind == "id" and not self.tok.is_kw(*KEYWORDS):
                stmts.append(("exec", self.dotted(), self.exec_args()))
                continue
            stmts.append(self.statement())
        return stmts

    def block_until(self, word):
        stmts = []
        while not self.tok.is_kw(word):
            if self.tok.kind == "eof":
                raise self.error()
            if not self.accept_op(";"):
                stmts.append(self.statement())
        self.next()
        return ("block", stmts)

    def statement(self):
        t = self.tok
        if t.is_kw("BEGIN"):
            self.next()
            if self.accept("TRAN", "TRANSACTION"):
                return ("noop",)
            return self.block_until("END")
        if t.is_kw("COMMIT", "ROLLBACK"):
            self.next()
            self.accept("TRAN", "TRANSACTION")
            return ("noop",)
        if t.is_kw("IF"):
            self.next()
            cond = self.expr()
            then = self.statement()
            if self.tok.kind == "op" and self.tok.value == ";" and self.peek().is_kw("ELSE"):
                self.next()
            other = self.statement() if self.accept("ELSE") else None
            return ("if", cond, then, other)
        if t.is_kw("WHILE"):
            self.next()
            return ("while", self.expr(), self.statement())
        if t.is_kw("DECLARE"):
            return self.declare()
        if t.is_kw("SET"):
            self.next()
            if self.tok.kind == "var":
                var = self.next().value
                self.expect_op("=")
                return ("set", var, self.expr())
            option = self.name().upper()
            value = self.next().value
            return ("option", option, str(value).upper())
        if t.is_kw("SELECT"):
            return self.select()
        if t.is_kw("INSERT"):
            return self.insert()
        if t.is_kw("UPDATE"):
            self.next()
            target = self.dotted_or_var()
            self.expect("SET")
            sets = []
            while True:
                col = self.dotted()[-1]
                self.expect_op("=")
                sets.append((col, self.expr()))
                if not self.accept_op(","):
                    break
            where = self.expr() if self.accept("WHERE") else None
            return ("update", target, sets, where)
        if t.is_kw("DELETE"):
            self.next()
            self.accept("FROM")
            target = self.dotted_or_var()
            where = self.expr() if self.accept("WHERE") else None
            return ("delete", target, where)
        if t.is_kw("CREATE"):
            return self.create()
        if t.is_kw("ALTER"):
            self.next()
            self.expect("LOGIN")
            login = self.name()
            self.expect("WITH")
            return ("alter_login", login, self.with_options())
        if t.is_kw("DROP"):
            self.next()
            self.expect("TABLE")
            if self.accept("IF"):
                self.expect("EXISTS")
                return ("drop", self.dotted(), True)
            return ("drop", self.dotted(), False)
        if t.is_kw("GRANT"):
            return self.grant()
        if t.is_kw("EXEC", "EXECUTE"):
            self.next()
            if self.accept_op("("):
                e = self.expr()
                self.expect_op(")")
                return ("exec_string", e)
            return ("exec", self.dotted(), self.exec_args())
        if t.is_kw("USE"):
            self.next()
            return ("use", self.name())
        if t.is_kw("OPEN", "CLOSE", "DEALLOCATE"):
            self.next()
            return (t.value.lower(), self.name())
        if t.is_kw("FETCH"):
            self.next()
            self.accept("NEXT")
            self.expect("FROM")
            cursor = self.name()
            into = []
            if self.accept("INTO"):
                into.append(self.next().value)
                while self.accept_op(","):
                    into.append(self.next().value)
            return ("fetch", cursor, into)
        if t.is_kw("RECONFIGURE"):
            self.next()
            if self.accept("WITH"):
                self.name()
            return ("noop",)
        raise self.error()

    def dotted_or_var(self):
        if self.tok.kind == "var":
            return [self.next().value]
        return self.dotted()

    def exec_args(self):
        args = []
        if self.tok.kind in ("var", "str", "num") or self.tok.is_kw("NULL") or (self.tok.kind == "op" and self.tok.value == "-"):
            while True:
                name = None
                if self.tok.kind == "var" and self.peek().kind == "op" and self.peek().value == "=":
                    name = self.next().value
                    self.next()
                args.append((name, self.expr()))
                self.accept("OUTPUT", "OUT")
                if not self.accept_op(","):
                    break
        return args

    def declare(self):
        self.next()
        if self.tok.kind == "id":
            cursor = self.name()
            self.expect("CURSOR")
            while not self.tok.is_kw("FOR"):
                self.next()
            self.next()
            return ("declare_cursor", cursor, self.select())
        decls = []
        while True:
            var = self.next().value
            self.accept("AS")
            if self.accept("TABLE"):
                decls.append(("table", var, self.column_defs()))
            else:
                typ = self.type_name()
                decls.append(("var", var, typ, self.expr() if self.accept_op("=") else None))
            if not self.accept_op(","):
                break
        return ("declare", decls)

    def type_name(self):
        typ = self.name().lower()
        if self.accept_op("("):
            if typ in CHAR_TYPES and self.tok.kind == "num":
                typ += "(%s)" % self.tok.value
            while not self.accept_op(")"):
                self.next()
        return typ

    def column_defs(self):
        self.expect_op("(")
        cols, depth = [], 0
        while True:
            if self.tok.is_kw("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX"):
                depth = 0
                while not (depth == 0 and self.tok.kind == "op" and self.tok.value in (",", ")")):
                    if self.tok.kind == "eof":
                        raise self.error()
                    depth += {"(": 1, ")": -1}.get(self.tok.value if self.tok.kind == "op" else None, 0)
                    self.next()
            else:
                col = self.name()
                typ = self.type_name()
                while not (self.tok.kind == "op" and self.tok.value in (",", ")")):
                    if self.accept_op("("):
                        while not self.accept_op(")"):
                            self.next()
                    else:
                        self.next()
                cols.append((col, typ))
            if self.accept_op(")"):
                return cols
            self.expect_op(",")

    def with_options(self):
        opts = {}
        while True:
            key = self.name().upper()
            self.expect_op("=")
            opts[key] = self.next().value
            if not self.accept_op(","):
                return opts

    def create(self):
        self.next()
        kind = self.next().value.upper()
        if kind == "TABLE":
            name = self.dotted()
            cols = self.column_defs()
            while self.tok.kind != "eof" and (self.tok.is_kw("ON", "TEXTIMAGE_ON", "WITH") or self.tok.kind == "id" and self.toks[self.i - 1].is_kw("ON", "TEXTIMAGE_ON")):
                self.next()
            return ("create_table", name, cols)
        if kind == "DATABASE":
            return ("create_database", self.name())
        if kind == "SCHEMA":
            return ("create_schema", self.name())
        if kind == "LOGIN":
            name = self.name()
            self.expect("WITH")
            return ("create_login", name, self.with_options())
        if kind == "USER":
            name = self.name()
            login = name
            if self.accept("FOR", "FROM"):
                self.expect("LOGIN")
                login = self.name()
            if self.accept("WITH"):
                self.with_options()
            return ("create_user", name, login)
        if kind == "ROLE":
            name = self.name()
            if self.accept("AUTHORIZATION"):
                self.name()
            return ("create_role", name)
        if kind in ("PROCEDURE", "PROC"):
            name = self.dotted()
            params = []
            paren = self.accept_op("(")
            while self.tok.kind == "var":
                var = self.next().value
                self.accept("AS")
                params.append((var, self.type_name()))
                if not self.accept_op(","):
                    break
            if paren:
                self.expect_op(")")
            self.expect("AS")
            body = self.batch()
            return ("create_procedure", name, params, body)
        raise self.error()

    def grant(self):
        self.next()
        perms = []
        while not self.tok.is_kw("ON", "TO"):
            if self.tok.kind == "eof":
                raise self.error()
            t = self.next()
            if t.kind == "id":
                perms.append(t.value.upper())
        target = None
        if self.accept("ON"):
            if self.tok.is_kw("SCHEMA", "OBJECT") and self.peek().kind == "op" and self.peek().value == "::":
                klass = self.next().value.upper()
                self.next()
                target = (klass, self.dotted()[-1])
            else:
                target = ("OBJECT", self.dotted()[-1])
        self.expect("TO")
        return ("grant", perms, target, self.name())

    def insert(self):
        self.next()
        self.accept("INTO")
        target = self.dotted_or_var()
        cols = None
        if self.tok.kind == "op" and self.tok.value == "(" and not self.peek().is_kw("SELECT"):
            self.next()
            cols = [self.name()]
            while self.accept_op(","):
                cols.append(self.name())
            self.expect_op(")")
        if self.accept("VALUES"):
            rows = []
            while True:
                self.expect_op("(")
                row = [self.expr()]
                while self.accept_op(","):
                    row.append(self.expr())
                self.expect_op(")")
                rows.append(row)
                if not self.accept_op(","):
                    break
            return ("insert", target, cols, ("values", rows))
        if self.accept("EXEC", "EXECUTE"):
            return ("insert", target, cols, ("exec", self.dotted(), self.exec_args()))
        return ("insert", target, cols, ("select", self.select()))

    def select(self):
        self.expect("SELECT")
        distinct = bool(self.accept("DISTINCT"))
        top = None
        if self.accept("TOP"):
            paren = self.accept_op("(")
            top = self.expr()
            if paren:
                self.expect_op(")")
        items = []
        while True:
            if self.accept_op("*"):
                items.append(("star", None))
            elif self.tok.kind == "id" and self.peek().value == "." and self.peek(2).kind == "op" and self.peek(2).value == "*":
                alias = self.next().value
                self.next()
                self.next()
                items.append(("star", alias))
            elif self.tok.kind == "var" and self.peek().kind == "op" and self.peek().value == "=":
                var = self.next().value
                self.next()
                items.append(("assign", var, self.expr()))
            else:
                e = self.expr()
                alias = None
                if self.accept("AS"):
                    alias = self.next().value
                elif self.tok.kind == "str" or (self.tok.kind == "id" and (self.tok.quoted or self.tok.value.upper() not in KEYWORDS)):
                    alias = self.next().value
                items.append(("expr", e, alias))
            if not self.accept_op(","):
                break
        sources, where, order = [], None, []
        if self.accept("FROM"):
            sources.append(("from", self.source(), None))
            while True:
                if self.accept_op(","):
                    sources.append(("from", self.source(), None))
                elif self.tok.is_kw("INNER", "JOIN"):
                    self.accept("INNER")
                    self.expect("JOIN")
                    src = self.source()
                    self.expect("ON")
                    sources.append(("join", src, self.expr()))
                else:
                    break
        if self.accept("WHERE"):
            where = self.expr()
        if self.accept("ORDER"):
            self.expect("BY")
            while True:
                e = self.expr()
                desc = bool(self.accept("DESC"))
                self.accept("ASC")
                order.append((e, desc))
                if not self.accept_op(","):
                    break
        return ("select", distinct, top, items, sources, where, order)

    def source(self):
        name = self.dotted_or_var()
        alias = None
        if self.accept("AS"):
            alias = self.name()
        elif self.tok.kind == "id" and (self.tok.quoted or self.tok.value.upper() not in KEYWORDS):
            alias = self.name()
        return (name, alias)

    # expressions
    def expr(self):
        left = self.and_expr()
        while self.accept("OR"):
            left = ("or", left, self.and_expr())
        return left

    def and_expr(self):
        left = self.not_expr()
        while self.accept("AND"):
            left = ("and", left, self.not_expr())
        return left

    def not_expr(self):
        if self.accept("NOT"):
            return ("not", self.not_expr())
        if self.accept("EXISTS"):
            self.expect_op("(")
            sel = self.select()
            self.expect_op(")")
            return ("exists", sel)
        return self.predicate()

    def predicate(self):
        left = self.additive()
        t = self.tok
        if t.kind == "op" and t.value in ("=", "<>", "!=", "<", ">", "<=", ">="):
            self.next()
            return ("cmp", t.value, left, self.additive())
        negate = bool(self.accept("NOT"))
        if self.accept("LIKE"):
            e = ("like", left, self.additive())
        elif self.accept("IN"):
            self.expect_op("(")
            values = [self.expr()]
            while self.accept_op(","):
                values.append(self.expr())
            e = ("in", left, values)
            self.expect_op(")")
        elif self.accept("IS"):
            neg = bool(self.accept("NOT"))
            self.expect("NULL")
            return ("isnull", left, neg)
        elif negate:
            raise self.error()
        else:
            return left
        return ("not", e) if negate else e

    def additive(self):
        left = self.mult()
        while self.tok.kind == "op" and self.tok.value in ("+", "-"):
            op = self.next().value
            left = ("arith", op, left, self.mult())
        return left

    def mult(self):
        left = self.unary()
        while self.tok.kind == "op" and self.tok.value in ("*", "/", "%"):
            op = self.next().value
            left = ("arith", op, left, self.unary())
        return left

    def unary(self):
        if self.accept_op("-"):
            return ("arith", "-", ("lit", 0), self.unary())
        return self.primary()

    def primary(self):
        t = self.tok
        if t.kind in ("num", "str"):
            self.next()
            return ("lit", t.value)
        if t.kind == "var":
            self.next()
            return ("var", t.value)
        if t.kind == "sysvar":
            self.next()
            return ("sysvar", t.value.upper())
        if t.is_kw("NULL"):
            self.next()
            return ("lit", None)
        if t.is_kw("CASE"):
            self.next()
            subject = None if self.tok.is_kw("WHEN") else self.expr()
            whens = []
            while self.accept("WHEN"):
                cond = self.expr()
                self.expect("THEN")
                whens.append((cond, self.expr()))
            other = self.expr() if self.accept("ELSE") else None
            self.expect("END")
            return ("case", subject, whens, other)
        if self.accept_op("("):
            if self.tok.is_kw("SELECT"):
                e = ("subquery", self.select())
            else:
                e = self.expr()
            self.expect_op(")")
            return e
        if t.kind == "id":
            if self.peek().kind == "op" and self.peek().value == "(" and not t.quoted:
                fname = self.next().value.upper()
                self.next()
                args = []
                if self.accept_op("*"):
                    args.append(("star",))
                elif not (self.tok.kind == "op" and self.tok.value == ")"):
                    args.append(self.expr())
                    while self.accept_op(","):
                        args.append(self.expr())
                self.expect_op(")")
                return ("func", fname, args)
            return ("col", [p.lower() for p in self.dotted()])
        raise self.error()


# ---------------------------------------------------------------------------------------------------------- state
class Table:
    def __init__(self, name, columns):
        self.name = name
        self.columns = columns
        self.rows = []


class Database:
    def __init__(self, name, database_id, server):
        self.name, self.id = name, database_id
        self.tables, self.procedures, self.objects = {}, {}, {}
        self.principals = {}
        self.members = set()
        self.grants = []
        self.schemas = {"dbo": 1, "guest": 2, "INFORMATION_SCHEMA": 3, "sys": 4}
        for name_, pid, ptype, login in (("public", 0, "R", None), ("dbo", 1, "S", None), ("guest", 2, "S", None),
                                        ("INFORMATION_SCHEMA", 3, "S", None), ("sys", 4, "S", None),
                                        ("db_owner", 16384, "R", None)):
            self.principals[name_.lower()] = {"name": name_, "id": pid, "type": ptype, "login": login}
        self.members.add((16384, 1))
        self.server = server

    def principal(self, name):
        return self.principals.get((name or "").lower())

    def add_principal(self, name, ptype, login=None):
        if self.principal(name) or not name:
            raise SqlError(15023, "User, group, or role '%s' already exists in the current database." % name)
        pid = max(p["id"] for p in self.principals.values() if p["id"] < 16384) + 1
        self.principals[name.lower()] = {"name": name, "id": pid, "type": ptype, "login": login}

    def object_id(self, name):
        obj = self.objects.get(name.lower())
        return obj[0] if obj else None


class Server:
    def __init__(self, admin, password, databases, version):
        self.lock = threading.RLock()
        self.version = version
        self.host = socket.gethostname().upper()
        self.next_object_id = 245575913
        self.logins = {admin.lower(): {"name": admin, "password": password, "sysadmin": True, "id": 1,
                                       "default_db": "master"}}
        self.databases = {}
        self.global_temp = {}
        self.configurations = {"show advanced options": 0, "xp_cmdshell": 0}
        for name in SYSTEM_DATABASES + list(databases):
            self.create_database(name)

    def create_database(self, name):
        if name.lower() in self.databases:
            raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
        self.databases[name.lower()] = Database(name, len(self.databases) + 1, self)

    def database(self, name):
        return self.databases.get((name or "").lower())

    def new_object_id(self):
        self.next_object_id += 16
        return self.next_object_id

    def authenticate(self, user, password, database):
        login = self.logins.get((user or "").lower())
        if not login or login["password"] != password:
            raise SqlError(18456, "Login failed for user '%s'." % user, 14)
        db = self.database(database or login.get("default_db") or "master")
        if db is None or not (login["sysadmin"] or db.name == "master" or
                              any(p["login"] and p["login"].lower() == user.lower() for p in db.principals.values())):
            raise SqlError(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database, 11)
        return Session(self, db)


# ------------------------------------------------------------------------------------------------------- results
class Results:
    """What a batch gave back: result sets, row counts and errors, in order."""

    def __init__(self):
        self.events = []
        self.nocount = False

    def rows(self, columns, rows):
        self.events.append(("rows", columns, rows))

    def count(self, kind, n):
        if not self.nocount:
            self.events.append(("count", kind, n))


class Cursor:
    def __init__(self, select):
        self.select, self.rows, self.pos = select, [], 0


# ---------------------------------------------------------------------------------------------------------- engine
def to_number(value):
    if isinstance(value, bool):
        return int(value)
    if isinstance(value, (int, float)) or value is None:
        return value
    text = str(value).strip()
    try:
        return int(text)
    except ValueError:
        try:
            return float(text)
        except ValueError:
            raise SqlError(245, "Conversion failed when converting the varchar value '%s' to data type int." % value)


def convert(value, typ):
    if value is None or typ is None:
        return value
    typ = typ.lower()
    if typ == "bit":
        if isinstance(value, str):
            if value.strip().lower() in ("true", "false"):
                return value.strip().lower() == "true"
            return to_number(value) != 0
        return bool(value)
    if typ in ("int", "bigint", "smallint", "tinyint"):
        number = to_number(value)
        return int(number)
    if typ in ("float", "real", "decimal", "numeric", "money"):
        return float(to_number(value))
    if isinstance(value, bool):
        return "1" if value else "0"
    if isinstance(value, float) and value.is_integer():
        return str(int(value))
    length = re.fullmatch(r"\w+\((\d+)\)", typ)
    return str(value)[:int(length.group(1))] if length else str(value)


def compare(a, b):
    if isinstance(a, str) and isinstance(b, str):
        a, b = a.rstrip().lower(), b.rstrip().lower()
    elif isinstance(a, str) or isinstance(b, str):
        a, b = to_number(a), to_number(b)
    return (a > b) - (a < b)


def like(value, pattern):
    regex = "".join(".*" if c == "%" else "." if c == "_" else re.escape(c) for c in pattern)
    return re.fullmatch(regex, value, re.I | re.S) is not None


def has_aggregate(e):
    if not isinstance(e, tuple):
        return False
    if e[0] == "func" and e[1] in AGGREGATES:
        return True
    if e[0] in ("subquery", "exists"):
        return False
    return any(has_aggregate(x) for x in e[1:] if isinstance(x, tuple)) or \
        any(has_aggregate(y) for x in e[1:] if isinstance(x, list) for y in x if isinstance(y, tuple))


class Session:
    def __init__(self, server, database):
        self.server, self.database = server, database
        self.login_database = database
        self.cursors = {}

    def reset(self):
        self.database = self.login_database
        self.cursors = {}

    # batches
    def run_batch(self, text, variables=None, results=None):
        """Runs one batch; an error ends the batch and is returned with what came before it."""
        results = results or Results()
        with self.server.lock:
            try:
                self.run_statements(Parser(text).batch(), Scope(variables), results)
            except SqlError as e:
                results.events.append(("error", e))
            except RecursionError:
                results.events.append(("error", SqlError(217, "Maximum nesting level exceeded.")))
        return results

    def run_statements(self, stmts, scope, results):
        for stmt in stmts:
            self.run(stmt, scope, results)

    def run(self, stmt, scope, results):
        kind = stmt[0]
        if kind == "noop":
            return
        if kind == "block":
            return self.run_statements(stmt[1], scope, results)
        if kind == "if":
            if self.truth(stmt[1], scope, {}):
                self.run(stmt[2], scope, results)
            elif stmt[3]:
                self.run(stmt[3], scope, results)
            return
        if kind == "while":
            for _ in range(100000):
                if not self.truth(stmt[1], scope, {}):
                    return
                self.run(stmt[2], scope, results)
            raise SqlError(50000, "WHILE loop did not end.")
        if kind == "declare":
            for decl in stmt[1]:
                if decl[0] == "table":
                    scope.tables[decl[1].lower()] = Table(decl[1], decl[2])
                else:
                    scope.declare(decl[1], decl[2])
                    if decl[3] is not None:
                        scope.set(decl[1], self.eval(decl[3], scope, {}))
            return
        if kind == "set":
            return scope.set(stmt[1], self.eval(stmt[2], scope, {}))
        if kind == "option":
            if stmt[1] == "NOCOUNT":
                results.nocount = stmt[2] == "ON"
            return
        if kind == "select":
            columns, rows, assigned = self.select(stmt, scope)
            if not assigned:
                results.rows(columns, rows)
                results.count("select", len(rows))
            return
        if kind == "insert":
            return self.insert(stmt, scope, results)
        if kind == "update":
            table = self.table(stmt[1], scope)
            n = 0
            for row in table.rows:
                env = self.row_env(table, row, None)
                if stmt[3] is None or self.truth(stmt[3], scope, env):
                    for col, e in stmt[2]:
                        i = self.column_index(table, col)
                        row[i] = convert(self.eval(e, scope, env), table.columns[i][1])
                    n += 1
            return results.count("update", n)
        if kind == "delete":
            table = self.table(stmt[1], scope)
            keep = [r for r in table.rows if not (stmt[2] is None or self.truth(stmt[2], scope, self.row_env(table, r, None)))]
            n = len(table.rows) - len(keep)
            table.rows[:] = keep
            return results.count("delete", n)
        if kind == "create_table":
            name = stmt[1][-1]
            if name.startswith("##"):
                store = self.server.global_temp
            elif name.startswith("#"):
                store = scope.temp
            else:
                store = self.database.tables
            if name.lower() in store:
                raise SqlError(2714, "There is already an object named '%s' in the database." % name)
            store[name.lower()] = Table(name, stmt[2])
            if not name.startswith("#"):
                schema = stmt[1][-2] if len(stmt[1]) >= 2 else "dbo"
                if schema not in self.database.schemas:
                    raise SqlError(2760, "The specified schema name \"%s\" either does not exist or you do not have permission to use it." % schema)
                self.database.objects[name.lower()] = (self.server.new_object_id(), "U", name, self.database.schemas[schema])
            return
        if kind == "create_database":
            return self.server.create_database(stmt[1])
        if kind == "create_schema":
            self.database.schemas[stmt[1]] = max(self.database.schemas.values()) + 1
            return
        if kind == "create_login":
            name, opts = stmt[1], stmt[2]
            if name.lower() in self.server.logins:
                raise SqlError(15025, "The server principal '%s' already exists." % name)
            if not name:
                raise SqlError(1038, "An object or column name is missing or empty.")
            self.server.logins[name.lower()] = {"name": name, "password": str(opts.get("PASSWORD", "")),
                                                "sysadmin": False, "id": 256 + len(self.server.logins),
                                                "default_db": opts.get("DEFAULT_DATABASE", "master")}
            return
        if kind == "alter_login":
            login = self.server.logins.get(stmt[1].lower())
            if not login:
                raise SqlError(15151, "Cannot alter the login '%s', because it does not exist or you do not have permission." % stmt[1])
            if "PASSWORD" in stmt[2]:
                login["password"] = str(stmt[2]["PASSWORD"])
            return
        if kind == "create_user":
            login = self.server.logins.get(stmt[2].lower())
            if not login:
                raise SqlError(15007, "'%s' is not a valid login or you do not have permission." % stmt[2])
            return self.database.add_principal(stmt[1], "S", login["name"])
        if kind == "create_role":
            return self.database.add_principal(stmt[1], "R")
        if kind == "create_procedure":
            name = stmt[1][-1]
            if name.lower() in self.database.procedures:
                raise SqlError(2714, "There is already an object named '%s' in the database." % name)
            self.database.procedures[name.lower()] = (name, stmt[2], stmt[3])
            self.database.objects[name.lower()] = (self.server.new_object_id(), "P", name, 1)
            return
        if kind == "drop":
            name = stmt[1][-1]
            store = self.server.global_temp if name.startswith("##") else scope.temp if name.startswith("#") else \
                self.database.tables
            if name.lower() not in store:
                if stmt[2]:
                    return
                raise SqlError(3701, "Cannot drop the table '%s', because it does not exist or you do not have permission." % name)
            del store[name.lower()]
            self.database.objects.pop(name.lower(), None)
            return
        if kind == "grant":
            perms, target, grantee = stmt[1], stmt[2], stmt[3]
            if not self.database.principal(grantee):
                raise SqlError(15151, "Cannot find the user '%s', because it does not exist or you do not have permission." % grantee)
            if target and target[0] == "SCHEMA" and target[1] not in self.database.schemas:
                raise SqlError(15151, "Cannot find the schema '%s', because it does not exist or you do not have permission." % target[1])
            self.database.grants.append((tuple(perms), target, grantee))
            return
        if kind == "exec_string":
            sql = self.eval(stmt[1], scope, {})
            return self.run_statements(Parser(sql or "").batch(), Scope(None, scope), results)
        if kind == "exec":
            return self.exec_procedure(stmt[1], stmt[2], scope, results)
        if kind == "use":
            db = self.server.database(stmt[1])
            if not db:
                raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % stmt[1])
            self.database = db
            results.events.append(("database", db.name))
            return
        if kind == "declare_cursor":
            self.cursors[stmt[1].lower()] = Cursor(stmt[2])
            return
        if kind == "open":
            cursor = self.cursor(stmt[1])
            cursor.rows, cursor.pos = self.select(cursor.select, scope)[1], 0
            return
        if kind == "fetch":
            cursor = self.cursor(stmt[1])
            if cursor.pos < len(cursor.rows):
                for var, value in zip(stmt[2], cursor.rows[cursor.pos]):
                    scope.set(var, value)
                cursor.pos += 1
                scope.root().fetch_status = 0
            else:
                scope.root().fetch_status = -1
            return
        if kind in ("close", "deallocate"):
            self.cursor(stmt[1])
            if kind == "deallocate":
                del self.cursors[stmt[1].lower()]
            return
        raise SqlError(102, "Incorrect syntax near '%s'." % kind)

    def cursor(self, name):
        cursor = self.cursors.get(name.lower())
        if not cursor:
            raise SqlError(16916, "A cursor with the name '%s' does not exist." % name)
        return cursor

    # procedures
    def exec_procedure(self, parts, args, scope, results):
        name = parts[-1].lower()
        values = [(n.lower() if n else None, self.eval(e, scope, {})) for n, e in args]
        if name == "sp_executesql":
            sql = values[0][1] if values else None
            inner = Scope(None, scope)
            for n, v in values[2:]:
                inner.variables[n] = v
            return self.run_statements(Parser(sql or "").batch(), inner, results)
        if name == "sp_addrolemember":
            named = dict(values)
            role = named.get("@rolename", values[0][1] if values else None)
            member = named.get("@membername", values[1][1] if len(values) > 1 else None)
            r, m = self.database.principal(role), self.database.principal(member)
            if not r or r["type"] != "R" or not m:
                raise SqlError(15410, "User or role '%s' does not exist in this database." % (member if r else role))
            return self.database.members.add((r["id"], m["id"]))
        if name == "sp_configure":
            option = str(values[0][1]).lower()
            if option not in self.server.configurations or \
                    option != "show advanced options" and not self.server.configurations["show advanced options"]:
                raise SqlError(15123, "The configuration option '%s' does not exist, or it may be an advanced option." % values[0][1])
            self.server.configurations[option] = int(values[1][1])
            return
        if name == "xp_cmdshell":
            if not self.server.configurations["xp_cmdshell"]:
                raise SqlError(15281, "SQL Server blocked access to procedure 'sys.xp_cmdshell' of component 'xp_cmdshell' "
                                      "because this component is turned off as part of the security configuration for this server.")
            lines = self.cmdshell(str(values[0][1] if values else ""))
            return results.rows([("output", "nvarchar")], [[line] for line in lines])
        proc = self.database.procedures.get(name)
        if not proc:
            raise SqlError(2812, "Could not find stored procedure '%s'." % parts[-1])
        inner = Scope(None, scope)
        named = dict(values)
        for var, typ in proc[1]:
            if var.lower() not in named:
                raise SqlError(201, "Procedure or function '%s' expects parameter '%s', which was not supplied." % (proc[0], var))
            inner.declare(var, typ)
            inner.set(var, named[var.lower()])
        self.run_statements(proc[2], inner, results)

    def cmdshell(self, command):
        """xp_cmdshell runs a Windows shell command on the server's host; here the two that the project's procedure
        runs: 'dir /b "folder"' and 'sqlcmd -S "host" -U "user" -P "password" -d "database" -i "file"'."""
        try:
            args = shlex.split(command.replace("\\", "/"), posix=True)
        except ValueError:
            args = command.split()
        if len(args) >= 2 and args[0].lower() == "dir":
            folder = args[-1]
            if not os.path.isdir(folder):
                return ["File Not Found", None]
            return sorted(os.listdir(folder), key=str.lower) + [None]
        if args and args[0].lower() == "sqlcmd":
            opts, i = {}, 1
            while i < len(args):
                if args[i].startswith("-") and len(args[i]) == 2:
                    value = args[i + 1] if i + 1 < len(args) and not (args[i + 1].startswith("-") and len(args[i + 1]) == 2) else ""
                    opts[args[i][1]] = value
                    i += 2 if value else 1
                else:
                    i += 1
            return sqlcmd(self.server, opts) + [None]
        return ["'%s' is not recognized as an internal or external command," % (args[0] if args else ""),
                "operable program or batch file.", None]

    # inserts
    def insert(self, stmt, scope, results):
        table = self.table(stmt[1], scope)
        source = stmt[3]
        if source[0] == "values":
            rows = [[self.eval(e, scope, {}) for e in row] for row in source[1]]
        elif source[0] == "select":
            rows = self.select(source[1], scope)[1]
        else:
            captured = Results()
            self.exec_procedure(source[1], source[2], scope, captured)
            rows = [r for event in captured.events if event[0] == "rows" for r in event[2]]
        cols = [self.column_index(table, c) for c in stmt[2]] if stmt[2] else list(range(len(table.columns)))
        for values in rows:
            if len(values) != len(cols):
                raise SqlError(213, "Column name or number of supplied values does not match table definition.")
            row = [None] * len(table.columns)
            for i, v in zip(cols, values):
                row[i] = convert(v, table.columns[i][1])
            table.rows.append(row)
        results.count("insert", len(rows))

    def column_index(self, table, col):
        for i, (name, _) in enumerate(table.columns):
            if name.lower() == col.lower():
                return i
        raise SqlError(207, "Invalid column name '%s'." % col)

    def table(self, parts, scope):
        name = parts[-1]
        if name.startswith("@"):
            table = scope.table(name)
        elif name.startswith("##"):
            table = self.server.global_temp.get(name.lower())
        elif name.startswith("#"):
            table = scope.find_temp(name)
        else:
            db = self.server.database(parts[-3]) if len(parts) >= 3 else self.database
            table = db.tables.get(name.lower()) if db else None
        if table is None:
            raise SqlError(208, "Invalid object name '%s'." % ".".join(parts))
        return table

    # catalog views
    def catalog(self, parts):
        schema, name = parts[-2].lower(), parts[-1].lower()
        db = self.server.database(parts[-3]) if len(parts) >= 3 else self.database
        if db is None:
            return None
        if schema == "sys":
            if name in ("objects", "all_objects"):
                return ["name", "object_id", "type", "schema_id"], [[n, oid, t, sid] for oid, t, n, sid in db.objects.values()]
            if name == "schemas":
                return ["name", "schema_id"], [[n, i] for n, i in db.schemas.items()]
            if name == "configurations":
                return ["name", "value", "value_in_use"], [[n, v, v] for n, v in self.server.configurations.items()]
            if name == "databases":
                return ["name", "database_id"], [[d.name, d.id] for d in self.server.databases.values()]
            if name == "server_principals":
                return ["name", "principal_id", "type"], [[l["name"], l["id"], "S"] for l in self.server.logins.values()]
            if name == "database_principals":
                return ["name", "principal_id", "type"], [[p["name"], p["id"], p["type"]] for p in db.principals.values()]
            if name == "database_role_members":
                return ["role_principal_id", "member_principal_id"], [list(m) for m in sorted(db.members)]
        if schema == "information_schema" and name == "routines":
            return ["ROUTINE_CATALOG", "ROUTINE_SCHEMA", "ROUTINE_NAME"], [[db.name, "dbo", p[0]] for p in db.procedures.values()]
        return None

    def source_rows(self, source, scope):
        name, alias = source
        if len(name) >= 2:
            view = self.catalog(name)
            if view is not None:
                return alias or name[-1], view[0], view[1]
        table = self.table(name, scope)
        return alias or name[-1], [c[0] for c in table.columns], table.rows

    def row_env(self, table, row, alias):
        env = {}
        for (col, _), v in zip(table.columns, row):
            env[col.lower()] = v
            env[(alias or table.name).lower() + "." + col.lower()] = v
        return env

    # selects
    def select(self, stmt, scope):
        _, distinct, top, items, sources, where, order = stmt
        envs = [{}]
        star_columns = []
        for kind, source, cond in sources:
            alias, columns, rows = self.source_rows(source, scope)
            star_columns.append((alias.lower(), columns))
            joined = []
            for env in envs:
                for row in rows:
                    new = dict(env)
                    for c, v in zip(columns, row):
                        new.setdefault(c.lower(), v)
                        new[alias.lower() + "." + c.lower()] = v
                    if cond is None or self.truth(cond, scope, new):
                        joined.append(new)
            envs = joined
        if where is not None:
            envs = [env for env in envs if self.truth(where, scope, env)]
        if order:
            for e, desc in reversed(order):
                envs.sort(key=lambda env: SortKey(self.eval(e, scope, env)), reverse=desc)
        aggregate = any(item[0] != "star" and has_aggregate(item[-2] if item[0] == "expr" else item[2]) for item in items)
        groups = [envs] if aggregate else [[env] for env in envs]
        if top is not None:
            groups = groups[:int(self.eval(top, scope, {}))]
        assigned = any(item[0] == "assign" for item in items)
        columns, out = [], []
        for item in items:
            if item[0] == "star":
                for alias, cols in star_columns:
                    if item[1] is None or item[1].lower() == alias:
                        columns.extend((c, None) for c in cols)
            elif item[0] == "expr":
                e, alias = item[1], item[2]
                columns.append((alias if alias is not None else (e[1][-1] if e[0] == "col" else ""), None))
        for group in groups:
            env = group[0] if group else {}
            row = []
            for item in items:
                if item[0] == "star":
                    for alias, cols in star_columns:
                        if item[1] is None or item[1].lower() == alias:
                            row.extend(env.get(alias + "." + c.lower()) for c in cols)
                elif item[0] == "assign":
                    scope.set(item[1], self.eval(item[2], scope, env, group))
                else:
                    row.append(self.eval(item[1], scope, env, group))
            if not assigned:
                out.append(row)
        if distinct:
            seen, unique = set(), []
            for row in out:
                key = tuple(str(v).lower() if isinstance(v, str) else v for v in row)
                if key not in seen:
                    seen.add(key)
                    unique.append(row)
            out = unique
        return columns, out, assigned

    # expressions
    def truth(self, e, scope, env):
        return self.eval(e, scope, env) is True

    def eval(self, e, scope, env, group=None):
        kind = e[0]
        if kind == "lit":
            return e[1]
        if kind == "var":
            return scope.get(e[1])
        if kind == "sysvar":
            name = e[1]
            if name == "@@SERVERNAME":
                return self.server.host
            if name == "@@FETCH_STATUS":
                return scope.root().fetch_status
            raise SqlError(137, "Must declare the scalar variable \"%s\"." % name)
        if kind == "col":
            key = ".".join(e[1][-2:])
            if key in env:
                return env[key]
            raise SqlError(207, "Invalid column name '%s'." % e[1][-1])
        if kind == "and":
            a = self.eval(e[1], scope, env, group)
            if a is False:
                return False
            b = self.eval(e[2], scope, env, group)
            return False if b is False else (True if a is True and b is True else None)
        if kind == "or":
            a = self.eval(e[1], scope, env, group)
            if a is True:
                return True
            b = self.eval(e[2], scope, env, group)
            return True if b is True else (False if a is False and b is False else None)
        if kind == "not":
            v = self.eval(e[1], scope, env, group)
            return None if v is None else not v
        if kind == "cmp":
            a, b = self.eval(e[2], scope, env, group), self.eval(e[3], scope, env, group)
            if a is None or b is None:
                return None
            c = compare(a, b)
            return {"=": c == 0, "<>": c != 0, "!=": c != 0, "<": c < 0, ">": c > 0, "<=": c <= 0, ">=": c >= 0}[e[1]]
        if kind == "like":
            a, b = self.eval(e[1], scope, env, group), self.eval(e[2], scope, env, group)
            return None if a is None or b is None else like(str(a), str(b))
        if kind == "in":
            a = self.eval(e[1], scope, env, group)
            return None if a is None else any(compare(a, v) == 0 for v in (self.eval(x, scope, env, group) for x in e[2]) if v is not None)
        if kind == "isnull":
            v = self.eval(e[1], scope, env, group)
            return (v is not None) if e[2] else (v is None)
        if kind == "exists":
            return len(self.select(e[1], scope)[1]) > 0
        if kind == "subquery":
            rows = self.select(e[1], scope)[1]
            return rows[0][0] if rows else None
        if kind == "arith":
            a, b = self.eval(e[2], scope, env, group), self.eval(e[3], scope, env, group)
            if a is None or b is None:
                return None
            if e[1] == "+" and isinstance(a, str) and isinstance(b, str):
                return a + b
            a, b = to_number(a), to_number(b)
            if e[1] == "/" and isinstance(a, int) and isinstance(b, int):
                return a // b
            return {"+": a + b, "-": a - b, "*": a * b, "/": a / b if b else None, "%": a % b if b else None}[e[1]]
        if kind == "case":
            subject = self.eval(e[1], scope, env, group) if e[1] is not None else None
            for cond, value in e[2]:
                if e[1] is not None:
                    c = self.eval(cond, scope, env, group)
                    hit = subject is not None and c is not None and compare(subject, c) == 0
                else:
                    hit = self.truth(cond, scope, env)
                if hit:
                    return self.eval(value, scope, env, group)
            return self.eval(e[3], scope, env, group) if e[3] is not None else None
        if kind == "func":
            return self.function(e[1], e[2], scope, env, group)
        raise SqlError(102, "Incorrect syntax.")

    def function(self, name, args, scope, env, group):
        if name in AGGREGATES:
            rows = group if group is not None else [env]
            if args and args[0] == ("star",):
                return len(rows)
            values = [v for v in (self.eval(args[0], scope, r) for r in rows) if v is not None]
            if name == "COUNT":
                return len(values)
            if not values:
                return None
            best = values[0]
            for v in values[1:]:
                if compare(v, best) > 0:
                    best = v
            return best
        values = [self.eval(a, scope, env, group) for a in args]
        first = values[0] if values else None
        if name in ("ISNULL", "COALESCE"):
            return next((v for v in values if v is not None), None)
        if name == "QUOTENAME":
            return None if first is None else "[" + str(first).replace("]", "]]") + "]"
        if name == "REPLACE":
            if None in values[:3]:
                return None
            return re.sub(re.escape(str(values[1])), lambda m: str(values[2]), str(first), flags=re.I) if values[1] else first
        if name == "UPPER":
            return None if first is None else str(first).upper()
        if name == "DB_ID":
            db = self.server.database(first) if values else self.database
            return db.id if db else None
        if name == "OBJECT_ID":
            parts = [p for p in re.split(r"\.", str(first or "")) if p]
            parts = [p[1:-1] if p.startswith("[") and p.endswith("]") else p for p in parts]
            if not parts:
                return None
            db = self.server.database(parts[-3]) if len(parts) >= 3 else self.database
            return db.object_id(parts[-1]) if db else None
        if name == "DATABASE_PRINCIPAL_ID":
            p = self.database.principal(first)
            return p["id"] if p else None
        if name == "USER_NAME":
            return next((p["name"] for p in self.database.principals.values() if p["id"] == first), None)
        if name == "SERVERPROPERTY":
            return {"productversion": self.server.version, "servername": self.server.host}.get(str(first or "").lower())
        raise SqlError(195, "'%s' is not a recognized built-in function name." % name)


class SortKey:
    def __init__(self, v):
        self.v = v

    def __lt__(self, other):
        if self.v is None:
            return other.v is not None
        if other.v is None:
            return False
        return compare(self.v, other.v) < 0


class Scope:
    def __init__(self, variables=None, parent=None):
        self.variables = {k.lower(): v for k, v in (variables or {}).items()}
        self.types = {}
        self.tables = {}
        self.temp = {}
        self.parent = parent
        self.fetch_status = -1

    def root(self):
        s = self
        while s.parent is not None:
            s = s.parent
        return s

    def declare(self, name, typ):
        self.variables.setdefault(name.lower(), None)
        self.types[name.lower()] = typ

    def get(self, name):
        if name.lower() in self.variables:
            return self.variables[name.lower()]
        raise SqlError(137, 'Must declare the scalar variable "%s".' % name)

    def set(self, name, value):
        if name.lower() not in self.variables:
            raise SqlError(137, 'Must declare the scalar variable "%s".' % name)
        self.variables[name.lower()] = convert(value, self.types.get(name.lower()))

    def table(self, name):
        if name.lower() in self.tables:
            return self.tables[name.lower()]
        raise SqlError(1087, 'Must declare the table variable "%s".' % name)

    def find_temp(self, name):
        s = self
        while s is not None:
            if name.lower() in s.temp:
                return s.temp[name.lower()]
            s = s.parent
        return None


def split_go(text):
    batches, current = [], []
    for line in text.splitlines():
        if line.strip().upper() == "GO":
            batches.append("\n".join(current))
            current = []
        else:
            current.append(line)
    batches.append("\n".join(current))
    return [b for b in batches if b.strip()]


def sqlcmd(server, opts):
    """sqlcmd -U user -P password -d database -i file: runs the file's GO batches and gives back its output lines."""
    try:
        session = server.authenticate(opts.get("U"), opts.get("P", ""), opts.get("d"))
    except SqlError as e:
        return ["Sqlcmd: Error: Microsoft ODBC Driver 17 for SQL Server : %s." % e.message.rstrip(".")]
    path = opts.get("i", "")
    if not os.path.isfile(path):
        return ["Sqlcmd: '%s': Invalid filename." % path]
    with open(path, encoding="utf-8-sig", errors="replace") as f:
        batches = split_go(f.read())
    lines = []
    for batch in batches:
        for event in session.run_batch(batch).events:
            if event[0] == "count" and event[1] != "select":
                lines.append("(%d rows affected)" % event[2])
            elif event[0] == "rows":
                lines.append(" ".join(c[0] for c in event[1]))
                lines.extend(" ".join("NULL" if v is None else str(v) for v in row) for row in event[2])
                lines.append("(%d rows affected)" % len(event[2]))
            elif event[0] == "error":
                e = event[1]
                lines.append("Msg %d, Level %d, State 1, Server %s, Line 1" % (e.number, e.severity, server.host))
                lines.append(e.message)
    return lines
