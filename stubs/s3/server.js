// Stand-in for Amazon S3: runs the npm package s3rver on 127.0.0.1, for the plug-in's S3 jobs.
// Usage: node server.js PORT DATA_FOLDER
// AWSSDK.S3 sends bodies over plain http as signed chunks (x-amz-content-sha256: STREAMING-AWS4-HMAC-SHA256-PAYLOAD),
// which s3rver stores as they are; the middleware put first here strips that framing. s3rver's own signature checks stay on.
'use strict';
const S3rver = require('s3rver');
const { Transform } = require('stream');

const [port, directory] = process.argv.slice(2);

// Each chunk is "<hex size>[;chunk-signature=...]\r\n<data>\r\n"; a 0-size chunk ends the body.
function decodeChunks() {
	let pending = Buffer.alloc(0);
	let left = 0;
	let ended = false;
	return new Transform({
		transform(data, encoding, callback) {
			pending = Buffer.concat([pending, data]);
			while (pending.length && !ended) {
				if (left === 0) {
					const start = pending[0] === 13 ? 2 : 0; // the \r\n that ends the previous chunk's data
					const end = pending.indexOf('\r\n', start);
					if (end < 0) {
						break;
					}
					left = parseInt(pending.toString('latin1', start, end), 16);
					ended = left === 0;
					pending = pending.subarray(end + 2);
				} else {
					const part = pending.subarray(0, left);
					this.push(part);
					left -= part.length;
					pending = pending.subarray(part.length);
				}
			}
			callback();
		},
	});
}

const server = new S3rver({ address: '127.0.0.1', port: Number(port), directory });
server.middleware.unshift((ctx, next) => {
	if (ctx.get('x-amz-content-sha256') === 'STREAMING-AWS4-HMAC-SHA256-PAYLOAD') {
		ctx.req = ctx.req.pipe(decodeChunks());
	}
	return next();
});
server.run().then(({ address, port }) => console.log(`S3 stand-in listening on http://${address}:${port}`));
