// Stands in for three outside HTTP services the WebJob calls, all on one local port (8090):
//   /voci/                              the Voci transcription API (transcripts made from the upload's text)
//   /REST/                              the CloudAgent REST API (data connection group commands)
//   /text/analytics/v2.1/keyPhrases     the Text Analytics key phrases API
const http = require('http');
const https = require('https');
const fs = require('fs');
const { fileURLToPath } = require('url');
const crypto = require('crypto');
const busboy = require('busboy');
const keywords = require('keyword-extractor');

const PORT = Number(process.env.SERVICES_PORT || 8090);
const VOCI_TOKEN = process.env.VOCI_TOKEN || 'local-voci-token';
const CREDENTIALS = process.env.CLOUDAGENT_CREDENTIALS || 'local-cloudagent-credentials';
const TEXT_KEY = process.env.TEXT_ANALYTICS_KEY || 'local-text-analytics-key';
const PENDING_MS = Number(process.env.COMMAND_PENDING_SECONDS || 3) * 1000;

const transcripts = new Map();
const commands = new Map();

const POSITIVE = new Set(['good', 'great', 'thanks', 'thank', 'happy', 'glad', 'excellent', 'love',
    'perfect', 'wonderful', 'appreciate', 'awesome', 'nice', 'helpful', 'pleased', 'resolved']);
const NEGATIVE = new Set(['bad', 'terrible', 'awful', 'angry', 'hate', 'problem', 'issue', 'upset',
    'cancel', 'wrong', 'disappointed', 'poor', 'frustrated', 'complaint', 'broken', 'worst', 'unhappy']);

function send(res, status, body) {
    const text = JSON.stringify(body);
    res.writeHead(status, { 'Content-Type': 'application/json', 'Content-Length': Buffer.byteLength(text) });
    res.end(text);
}

function readBody(req) {
    return new Promise((resolve, reject) => {
        const chunks = [];
        req.on('data', (c) => chunks.push(c));
        req.on('end', () => resolve(Buffer.concat(chunks)));
        req.on('error', reject);
    });
}

// Fields and the "file" part (as a Buffer) of a multipart form.
function readForm(req) {
    return new Promise((resolve, reject) => {
        const form = { fields: {}, file: null };
        const bb = busboy({ headers: req.headers });
        bb.on('field', (name, value) => {
            // A "file" part whose filename busboy cannot read arrives as a field.
            if (name === 'file') form.file = Buffer.from(value);
            else form.fields[name] = value;
        });
        bb.on('file', (name, stream) => {
            const chunks = [];
            stream.on('data', (c) => chunks.push(c));
            stream.on('end', () => { if (name === 'file') form.file = Buffer.concat(chunks); });
        });
        bb.on('close', () => resolve(form));
        bb.on('error', reject);
        req.pipe(bb);
    });
}

function download(address, redirects = 3) {
    if (address.startsWith('file:')) {
        return fs.promises.readFile(fileURLToPath(address));
    }
    return new Promise((resolve, reject) => {
        const client = address.startsWith('https:') ? https : http;
        client.get(address, (res) => {
            if (res.statusCode >= 300 && res.statusCode < 400 && res.headers.location && redirects > 0) {
                res.resume();
                resolve(download(new URL(res.headers.location, address).href, redirects - 1));
            } else if (res.statusCode !== 200) {
                res.resume();
                reject(new Error('HTTP ' + res.statusCode));
            } else {
                readBody(res).then(resolve, reject);
            }
        }).on('error', reject);
    });
}

function mood(words) {
    let score = 0;
    for (const w of words) {
        const bare = w.toLowerCase().replace(/[^a-z']/g, '');
        score += POSITIVE.has(bare) ? 1 : NEGATIVE.has(bare) ? -1 : 0;
    }
    return score > 0 ? 'Positive' : score < 0 ? 'Negative' : 'Neutral';
}

// Each non-empty line is an utterance; channels alternate; each word takes 0.3 s.
function makeTranscript(requestid, content) {
    const round = (x) => Math.round(x * 100) / 100;
    const lines = content.toString('utf8').split(/\r?\n/).map((l) => l.trim()).filter((l) => l);
    let time = 0;
    const utterances = lines.map((line, i) => {
        const words = line.split(/\s+/);
        const start = time;
        const events = words.map((word) => {
            const e = { word, start: round(time), end: round(time + 0.3), confidence: 0.9 };
            time += 0.3;
            return e;
        });
        const end = time;
        time += 0.2;
        const feeling = mood(words);
        return { start: round(start), end: round(end), confidence: 0.9, metadata: { channel: i % 2 },
            events, sentiment: feeling, emotion: feeling };
    });
    return { requestid, utterances };
}

async function voci(req, res, path, query) {
    if (req.method === 'POST' && path === 'transcribe') {
        let form;
        try {
            form = await readForm(req);
        } catch (err) {
            return send(res, 400, { error: 'invalid multipart form: ' + err.message });
        }
        if (form.fields.token !== VOCI_TOKEN) return send(res, 401, { error: 'invalid token' });
        let content = form.file;
        if (!content && form.fields.url) {
            try {
                content = await download(form.fields.url);
            } catch (err) {
                return send(res, 400, { error: 'could not download url: ' + err.message });
            }
        }
        if (!content) return send(res, 400, { error: 'file or url required' });
        const requestid = crypto.randomUUID();
        transcripts.set(requestid, makeTranscript(requestid, content));
        return send(res, 200, { requestid });
    }
    const m = /^transcribe\/result\/([^/]+)$/.exec(path);
    if (m && (req.method === 'GET' || req.method === 'DELETE')) {
        if (query.get('token') !== VOCI_TOKEN) return send(res, 401, { error: 'invalid token' });
        const transcript = transcripts.get(m[1]);
        if (!transcript) return send(res, 404, { error: 'unknown request id' });
        if (req.method === 'GET') return send(res, 200, transcript);
        transcripts.delete(m[1]);
        return send(res, 200, { status: 'deleted', requestid: m[1] });
    }
    send(res, 404, { error: 'not found' });
}

async function rest(req, res, path) {
    if (req.headers['x-cydetro-credentials'] !== CREDENTIALS) {
        return send(res, 401, { error: 'invalid credentials' });
    }
    let m = /^DataConnectionGroups\/([^/]+)$/i.exec(path);
    if (m && req.method === 'POST') {
        const form = new URLSearchParams((await readBody(req)).toString('utf8'));
        const taskData = form.get('taskData');
        if (!form.get('runSupportingTask') || !taskData) {
            return send(res, 400, { error: 'runSupportingTask and taskData are required' });
        }
        const commandId = crypto.randomUUID();
        commands.set(commandId, { dcgId: m[1], task: form.get('runSupportingTask'), taskData, created: Date.now() });
        return send(res, 200, { commandId });
    }
    m = /^Commands\/([^/]+)$/i.exec(path);
    if (m && req.method === 'GET') {
        const command = commands.get(m[1]);
        if (!command) return send(res, 404, { error: 'unknown command id' });
        const elapsed = Date.now() - command.created;
        if (elapsed < PENDING_MS) {
            return send(res, 200, { elapsedTime: elapsed / 1000, lastPending: new Date().toISOString() });
        }
        const doneAt = new Date(command.created + PENDING_MS).toISOString();
        return send(res, 200, { success: true, bookmark: command.dcgId + ':' + doneAt });
    }
    send(res, 404, { error: 'not found' });
}

async function keyPhrases(req, res) {
    if (req.headers['ocp-apim-subscription-key'] !== TEXT_KEY) {
        return send(res, 401, { error: { code: '401', message: 'invalid subscription key' } });
    }
    let body;
    try {
        body = JSON.parse((await readBody(req)).toString('utf8'));
    } catch (err) {
        return send(res, 400, { error: { code: 'BadRequest', message: 'invalid JSON' } });
    }
    const documents = [];
    const errors = [];
    for (const doc of (body && body.documents) || []) {
        if (!doc.text) {
            errors.push({ id: doc.id, message: 'Document text is empty.' });
            continue;
        }
        const phrases = keywords.extract(doc.text, { language: 'english', remove_digits: true,
            return_changed_case: true, remove_duplicates: true });
        documents.push({ id: doc.id, keyPhrases: phrases });
    }
    send(res, 200, { documents, errors });
}

const server = http.createServer((req, res) => {
    res.on('finish', () => console.log(`${new Date().toISOString()} ${req.method} ${req.url} ${res.statusCode}`));
    // Split by hand: new URL() would read a leading "//REST" as a host name.
    const q = req.url.indexOf('?');
    const path = (q < 0 ? req.url : req.url.slice(0, q)).replace(/\/{2,}/g, '/');
    const query = new URLSearchParams(q < 0 ? '' : req.url.slice(q + 1));
    let work;
    if (path.startsWith('/voci/')) {
        work = voci(req, res, path.slice('/voci/'.length), query);
    } else if (path.startsWith('/REST/')) {
        work = rest(req, res, path.slice('/REST/'.length));
    } else if (path === '/text/analytics/v2.1/keyPhrases' && req.method === 'POST') {
        work = keyPhrases(req, res);
    } else {
        work = Promise.resolve(send(res, 404, { error: 'not found' }));
    }
    work.catch((err) => {
        console.error(err);
        if (!res.headersSent) send(res, 500, { error: err.message });
    });
});

server.listen(PORT, '127.0.0.1', () => console.log(`stand-in services listening on http://127.0.0.1:${PORT}/`));
