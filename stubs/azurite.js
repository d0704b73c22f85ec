// Stands in for Azure Storage (blobs, queues, tables): runs the Azurite emulator's own CLI in this
// process, after making every 204 reply carry an explicit "Content-Length: 0". Without that header
// Mono's HttpWebRequest loses about 1 in 100 requests ("Error writing headers").
const http = require('http');
const path = require('path');

const writeHead = http.ServerResponse.prototype.writeHead;
http.ServerResponse.prototype.writeHead = function (statusCode, ...rest) {
    if (statusCode === 204 && !this.headersSent) {
        this.setHeader('Content-Length', '0');
    }
    return writeHead.call(this, statusCode, ...rest);
};

const main = require.resolve('azurite/dist/src/azurite.js');
// Extra arguments (e.g. --blobPort 20000) are passed on to azurite.
process.argv = [process.argv[0], main,
    '--skipApiVersionCheck', '--loose', '--disableTelemetry', '--silent',
    '--location', path.join(__dirname, '.data', 'azurite'), ...process.argv.slice(2)];
require(main);
