// Stand-in for the organisation's OIDC provider that the console signs administrators in through:
// oauth2-mock-server on a loopback http address, with the person's login put into the tokens and
// userinfo as preferred_username (and sub).
// Usage: node provider.js [port] [host]  (or PORT, HOST); the login is the authorize request's
// login_hint, else OIDC_LOGIN, else asked for on a small sign-in form.
const http = require('node:http');
const { OAuth2Issuer } = require('oauth2-mock-server');
const { OAuth2Service } = require('oauth2-mock-server/dist/lib/oauth2-service');

const port = Number(process.argv[2] ?? process.env.PORT ?? 8580);
const host = process.argv[3] ?? process.env.HOST ?? '127.0.0.1';
const issuer = new OAuth2Issuer();
issuer.url = `http://${host}:${port}`;
const service = new OAuth2Service(issuer);
// Issued authorization codes and the login each was issued to.
const logins = new Map();

const claims = (payload, login) => Object.assign(payload, { sub: login, preferred_username: login, name: login });

service.on('beforeAuthorizeRedirect', ({ url }, req) => {
  const code = url.searchParams.get('code');
  if (code) logins.set(code, req.query.login_hint || process.env.OIDC_LOGIN);
});
service.on('beforeTokenSigning', (token, req) => {
  const login = logins.get(req.body.code);
  if (login) claims(token.payload, login);
});
service.on('beforeResponse', (_response, req) => logins.delete(req.body.code));
service.on('beforeUserinfo', (response, req) => {
  // The access token is one this provider signed; its payload carries the login.
  const token = (req.headers.authorization ?? '').replace(/^Bearer /, '').split('.')[1];
  const login = token && JSON.parse(Buffer.from(token, 'base64url')).preferred_username;
  if (login) claims(response.body, login);
});

const escape = (s) => String(s).replace(/[&<>"]/g, (c) => `&#${c.charCodeAt(0)};`);

const server = http.createServer((req, res) => {
  const url = new URL(req.url, issuer.url);
  // Without a login to issue the code to, the provider asks for one, as a real one asks to sign in.
  if (url.pathname === '/authorize' && !url.searchParams.get('login_hint') && !process.env.OIDC_LOGIN) {
    const hidden = [...url.searchParams].map(([k, v]) => `<input type="hidden" name="${escape(k)}" value="${escape(v)}">`);
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    return res.end(`<!doctype html><title>OIDC stand-in</title><form method="get" action="/authorize">${hidden.join('')}` +
      '<label>Login <input name="login_hint" autofocus></label> <button type="submit">Sign in</button></form>');
  }
  service.requestHandler(req, res);
});
issuer.keys.generate('RS256').then(() =>
  server.listen(port, host, () => console.log(`OIDC stand-in listening at ${issuer.url}`)));
