// Stands in for Azure Cosmos DB (SQL API, gateway mode): runs @vercel/cosmosdb-server over plain HTTP on
// 127.0.0.1:8081 (or the port given as the first argument), with a few fixes for the .NET SDK
// (Microsoft.Azure.DocumentDB.Core 2.x). Data lives in memory only; the key is not checked.
const http = require('http');

// A replaced or upserted user-defined function must stay callable: the server's replace deletes the
// old entry, and with it the compiled function.
const udfs = require('@vercel/cosmosdb-server/lib/account/user-defined-functions').default.prototype;
for (const name of ['replace', 'upsert']) {
    const original = udfs[name];
    udfs[name] = function ({ id, body }) {
        const result = original.call(this, { id, body });
        this.functions[id] = new Function(`"use strict";return (${body})`)();
        return result;
    };
}

// Reading a missing document answers 404 (the server's handler fails with 500). Patched before the
// server's routes are loaded, since they copy the handler.
const readDocument = require('@vercel/cosmosdb-server/lib/handler/read-document');
const { readOperation } = require('@vercel/cosmosdb-server/lib/handler/_document-operations');
const getPartition = require('@vercel/cosmosdb-server/lib/utils/get-partition-from-header').default;
const readHandler = readDocument.default;
readDocument.default = (account, req, res, params) => {
    const collection = account.database(params.dbId).collection(params.collId);
    const result = readOperation(collection, { partitionKey: getPartition(req), id: params.docId });
    if (result.statusCode === 404) {
        res.statusCode = 404;
        return result.body;
    }
    return readHandler(account, req, res, params);
};

// Mono closes the socket after a 204 without a length (see azurite.js).
const writeHead = http.ServerResponse.prototype.writeHead;
http.ServerResponse.prototype.writeHead = function (statusCode, ...rest) {
    if (statusCode === 204 && !this.headersSent) {
        this.setHeader('Content-Length', '0');
    }
    return writeHead.call(this, statusCode, ...rest);
};

// The SDK asks the gateway for a query plan before each query: every collection here has one range.
const queryPlan = JSON.stringify({
    partitionedQueryExecutionInfoVersion: 2,
    queryInfo: {
        distinctType: 'None', top: null, offset: null, limit: null, orderBy: [], orderByExpressions: [],
        groupByExpressions: [], groupByAliases: [], aggregates: [], groupByAliasToAggregateType: {},
        rewrittenQuery: '', hasSelectValue: false,
    },
    queryRanges: [{ min: '', max: 'FF', isMinInclusive: true, isMaxInclusive: false }],
});

const server = require('@vercel/cosmosdb-server').createHttpServer();
const [handle] = server.listeners('request');
server.removeAllListeners('request');
server.on('request', (req, res) => {
    // Documents of an unpartitioned collection: Cosmos DB takes no partition key, the server wants "[{}]".
    if (/\/docs(\/|$)/.test(req.url) && !req.headers['x-ms-documentdb-partitionkey']) {
        req.headers['x-ms-documentdb-partitionkey'] = '[{}]';
    }
    if (/^true$/i.test(req.headers['x-ms-cosmos-is-query-plan-request'] || '')) {
        req.resume();
        res.writeHead(200, { 'Content-Type': 'application/json', 'x-ms-request-charge': '1' });
        res.end(queryPlan);
        return;
    }
    if (req.method === 'GET' && /^\/*$/.test(req.url.split('?')[0])) {
        // The account reply names the endpoints the SDK uses next: plain HTTP here.
        const end = res.end;
        res.end = function (body, ...rest) {
            return end.call(this, String(body).replace(/https:\/\//g, 'http://'), ...rest);
        };
    }
    handle(req, res);
});

server.listen(Number(process.argv[2]) || 8081, '127.0.0.1', () => {
    console.log(`Cosmos DB stand-in listening on http://127.0.0.1:${server.address().port}/`);
});
