// Calls one operation through the WAMP router and prints its answer as JSON.
// Usage: node call.js <router url> <realm> <procedure> [keyword arguments as JSON] [arguments as JSON]
const WebSocket = require('ws');

const [url, realm, procedure, kwargs = '{}', args = '[]'] = process.argv.slice(2);
const socket = new WebSocket(url, 'wamp.2.json');
const finish = (code, answer) => {
  console.log(JSON.stringify(answer, null, 2));
  process.exitCode = code;
  socket.close();
};
socket.on('open', () => socket.send(JSON.stringify([1, realm, { roles: { caller: {} } }])));
socket.on('message', (data) => {
  const [type, ...rest] = JSON.parse(data);
  if (type === 2) socket.send(JSON.stringify([48, 1, {}, procedure, JSON.parse(args), JSON.parse(kwargs)]));
  if (type === 50) finish(0, { args: rest[2] || [], kwargs: rest[3] || {} });
  if (type === 8) finish(1, { error: rest[3], args: rest[4] || [], kwargs: rest[5] || {} });
  if (type === 3) finish(1, { error: rest[1] });
});
socket.on('error', (error) => finish(2, { error: error.message }));
