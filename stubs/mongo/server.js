// Stand-in for a MongoDB server in the tests (no served package runs one here). It speaks the wire
// protocol, OP_QUERY for the driver's first handshake and OP_MSG after it, over collections kept
// in memory, with only the commands that GridFS sends: hello, find (equality and $eq filters,
// sort, skip, limit, projection, batches), getMore, killCursors, insert, delete, listIndexes and
// createIndexes. Usage: node mongo/server.js [port]; prints the port it listens on.
const net = require('net');
const { BSON, Long } = require('bson');

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const MAX_BATCH_BYTES = 16 * 1024 * 1024;
const collections = new Map(); // "db.collection" -> { docs, indexes }
const cursors = new Map(); // id -> { ns, docs }
let nextCursorId = 1n, nextRequestId = 1, connections = 0;

const value = (v) => (v && typeof v.toNumber === 'function' ? v.toNumber() : v instanceof Date ? v.getTime() : v?.valueOf());
// Numbers are equal by value whatever their BSON type (the driver asks for chunk n as a long).
const same = (a, b) => (typeof value(a) === 'number' && typeof value(b) === 'number'
  ? value(a) === value(b)
  : BSON.serialize({ v: a }).equals(BSON.serialize({ v: b })));
const isOperator = (v) => v && typeof v === 'object' && Object.keys(v).some((k) => k.startsWith('$'));

function matches(doc, filter = {}) {
  return Object.entries(filter).every(([key, expected]) =>
    isOperator(expected)
      ? Object.entries(expected).every(([op, v]) => {
          if (op !== '$eq') throw new Error(`operator ${op} is not supported`);
          return same(doc[key], v);
        })
      : same(doc[key], expected));
}

function compare(a, b, sort) {
  for (const [key, direction] of Object.entries(sort)) {
    const x = value(a[key]), y = value(b[key]);
    if (x < y) return -value(direction);
    if (x > y) return value(direction);
  }
  return 0;
}

function project(doc, projection) {
  const fields = Object.entries(projection || {});
  if (!fields.length) return doc;
  const include = fields.some(([key, v]) => key !== '_id' && value(v));
  const out = include ? {} : { ...doc };
  if (include && value(projection._id) !== 0) out._id = doc._id;
  for (const [key, v] of fields) {
    if (include && value(v)) out[key] = doc[key];
    if (!value(v)) delete out[key];
  }
  return out;
}

function collection(ns, create) {
  if (!collections.has(ns) && create) collections.set(ns, { docs: [], indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] });
  return collections.get(ns);
}

// Takes a batch off the cursor's documents, keeping the cursor open while more remain.
function batch(ns, docs, batchSize, singleBatch, field) {
  const out = [];
  let bytes = 0;
  while (docs.length && (!batchSize || out.length < batchSize)) {
    const size = BSON.calculateObjectSize(docs[0]);
    if (out.length && bytes + size > MAX_BATCH_BYTES) break;
    bytes += size;
    out.push(docs.shift());
  }
  let id = 0n;
  if (docs.length && !singleBatch) {
    id = nextCursorId++;
    cursors.set(id.toString(), { ns, docs });
  }
  return { cursor: { [field]: out, id: Long.fromBigInt(id), ns }, ok: 1 };
}

const commands = {
  hello: () => ({
    helloOk: true, isWritablePrimary: true, ismaster: true, maxBsonObjectSize: 16777216,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    logicalSessionTimeoutMinutes: 30, connectionId: ++connections, minWireVersion: 0,
    maxWireVersion: 21, readOnly: false, ok: 1,
  }),
  ping: () => ({ ok: 1 }),
  endSessions: () => ({ ok: 1 }),
  find(cmd, ns) {
    let docs = (collection(ns)?.docs || []).filter((d) => matches(d, cmd.filter));
    if (cmd.sort) docs.sort((a, b) => compare(a, b, cmd.sort));
    const limit = Math.abs(value(cmd.limit) || 0);
    docs = docs.slice(value(cmd.skip) || 0, limit ? (value(cmd.skip) || 0) + limit : undefined);
    docs = docs.map((d) => project(d, cmd.projection));
    return batch(ns, docs, value(cmd.batchSize), cmd.singleBatch || value(cmd.limit) < 0, 'firstBatch');
  },
  getMore(cmd, ns) {
    const cursor = cursors.get(value(cmd.getMore).toString());
    if (!cursor) return { ok: 0, errmsg: 'cursor not found', code: 43, codeName: 'CursorNotFound' };
    cursors.delete(value(cmd.getMore).toString());
    return batch(cursor.ns, cursor.docs, value(cmd.batchSize), false, 'nextBatch');
  },
  killCursors(cmd) {
    for (const id of cmd.cursors) cursors.delete(value(id).toString());
    return { cursorsKilled: cmd.cursors, cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 };
  },
  insert(cmd, ns) {
    collection(ns, true).docs.push(...cmd.documents);
    return { n: cmd.documents.length, ok: 1 };
  },
  delete(cmd, ns) {
    const coll = collection(ns);
    let n = 0;
    for (const { q, limit } of cmd.deletes) {
      if (!coll) break;
      const hits = coll.docs.filter((d) => matches(d, q)).slice(0, value(limit) === 1 ? 1 : undefined);
      coll.docs = coll.docs.filter((d) => !hits.includes(d));
      n += hits.length;
    }
    return { n, ok: 1 };
  },
  listIndexes(cmd, ns) {
    const coll = collection(ns);
    if (!coll) return { ok: 0, errmsg: `ns does not exist: ${ns}`, code: 26, codeName: 'NamespaceNotFound' };
    return batch(ns, [...coll.indexes], 0, true, 'firstBatch');
  },
  createIndexes(cmd, ns) {
    const createdCollectionAutomatically = !collection(ns);
    const coll = collection(ns, true);
    const numIndexesBefore = coll.indexes.length;
    for (const index of cmd.indexes) {
      if (!coll.indexes.some((i) => i.name === index.name)) coll.indexes.push({ v: 2, ...index });
    }
    return { createdCollectionAutomatically, numIndexesBefore, numIndexesAfter: coll.indexes.length, ok: 1 };
  },
};
commands.isMaster = commands.ismaster = commands.hello;

function run(cmd, db = 'admin') {
  const name = Object.keys(cmd)[0];
  const handler = commands[name];
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    return handler(cmd, `${db}.${cmd[name]}`);
  } catch (e) {
    return { ok: 0, errmsg: e.message, code: 2, codeName: 'BadValue' };
  }
}

function message(opCode, responseTo, body) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + body.length, 0);
  header.writeInt32LE(nextRequestId++, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, body]);
}

function cstring(buf, at) {
  const end = buf.indexOf(0, at);
  return [buf.toString('utf8', at, end), end + 1];
}

const deserialize = (buf) => BSON.deserialize(buf, { promoteValues: false, promoteBuffers: false });

function handle(buf) {
  const requestId = buf.readInt32LE(4), opCode = buf.readInt32LE(12);
  if (opCode === OP_QUERY) {
    const [, at] = cstring(buf, 20);
    const query = deserialize(buf.subarray(at + 8, at + 8 + buf.readInt32LE(at + 8)));
    const reply = Buffer.alloc(20);
    reply.writeInt32LE(1, 16);
    return message(OP_REPLY, requestId, Buffer.concat([reply, BSON.serialize(run(query.$query || query))]));
  }
  if (opCode !== OP_MSG) throw new Error(`opCode ${opCode} is not supported`);
  const end = buf.readUInt32LE(16) & 1 ? buf.length - 4 : buf.length;
  let at = 20, cmd;
  const sequences = {};
  while (at < end) {
    const kind = buf[at++];
    const size = buf.readInt32LE(at);
    if (kind === 0) {
      cmd = deserialize(buf.subarray(at, at + size));
    } else {
      let [identifier, doc] = cstring(buf, at + 4);
      sequences[identifier] = [];
      while (doc < at + size) {
        const docSize = buf.readInt32LE(doc);
        sequences[identifier].push(deserialize(buf.subarray(doc, doc + docSize)));
        doc += docSize;
      }
    }
    at += size;
  }
  Object.assign(cmd, sequences);
  const body = Buffer.concat([Buffer.alloc(5), BSON.serialize(run(cmd, cmd.$db))]);
  return message(OP_MSG, requestId, body);
}

const server = net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on('data', (data) => {
    pending = Buffer.concat([pending, data]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      socket.write(handle(pending.subarray(0, length)));
      pending = pending.subarray(length);
    }
  });
  socket.on('error', () => {});
});
server.listen(Number(process.argv[2] || 0), '127.0.0.1', () => console.log(server.address().port));
