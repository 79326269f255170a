// Stand-in for MinIO, Huawei OBS and Aliyun OSS in the tests: s3rver, an S3 server that keeps its
// objects in a temporary folder, path-style, with the keys S3RVER / S3RVER. In front of it, OBS's
// image processing for GET ...?x-image-process=image/resize,p_N: the stored image scaled to N
// percent of each side (jimp). Usage: node s3/server.js [port]; prints the port it listens on.
const fs = require('fs');
const os = require('os');
const path = require('path');
const S3rver = require('s3rver');
const { Jimp } = require('jimp');

const server = new S3rver({
  address: '127.0.0.1',
  port: Number(process.argv[2] || 0),
  directory: fs.mkdtempSync(path.join(os.tmpdir(), 's3-stand-in-')),
  silent: true,
  vhostBuckets: false,
  allowMismatchedSignatures: true,
});

// unshift, not use(): s3rver's routes end the chain, so only a middleware ahead of them runs.
server.middleware.unshift(async (ctx, next) => {
  const resize = /^image\/resize,p_(\d+)$/.exec(ctx.query['x-image-process'] || '');
  await next();
  if (!resize || ctx.method !== 'GET' || ctx.status !== 200) return;
  const chunks = [];
  for await (const chunk of ctx.body) chunks.push(chunk);
  const image = await Jimp.read(Buffer.concat(chunks));
  const scale = Number(resize[1]) / 100;
  image.resize({ w: Math.max(1, Math.round(image.width * scale)), h: Math.max(1, Math.round(image.height * scale)) });
  ctx.body = await image.getBuffer(image.mime);
});

server.run().then(({ port }) => console.log(port));
