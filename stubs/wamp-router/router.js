// Stand-in for the portal's WAMP router: the npm package wamp.rt on 127.0.0.1 at the port given
// (default 18080). wamp.rt answers every failed call with wamp.error.callee_failure; the two
// handlers below hand the callee's error URI and arguments on to the caller instead.
const Router = require('wamp.rt');
const WAMP = require('wamp.rt/lib/protocol');
const handlers = require('wamp.rt/lib/handlers');

handlers[WAMP.CALL] = function (session, [callId, , procedure, ...args]) {
  const reply = (error, result) => session.send(error
    ? [WAMP.ERROR, WAMP.CALL, callId, {}, error.uri, ...error.args]
    : [WAMP.RESULT, callId, {}, ...result]);
  if (!this.callrpc(procedure, args, reply)) reply({ uri: 'wamp.error.no_such_procedure', args: [] });
};
handlers[WAMP.ERROR] = function (session, [type, requestId, , uri, ...args]) {
  if (type === WAMP.INVOCATION) this.resrpc(requestId, { uri, args });
};

const port = Number(process.argv[2] || 18080);
new Router({ host: '127.0.0.1', port });
console.log(`WAMP router (wamp.rt) on ws://127.0.0.1:${port}`);
