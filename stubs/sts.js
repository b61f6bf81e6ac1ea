// Stand-in for AWS STS (a sign-in service, not rebuilt here). Listens on the loopback URL it is
// given, e.g. `node sts.js http://127.0.0.1:4599`, and answers the form POST Action=AssumeRole
// with fresh temporary credentials that expire DurationSeconds from now, as the AWS SDK reads them.
const http = require('http');
const crypto = require('crypto');

const url = new URL(process.argv[2] || 'http://127.0.0.1:4599');
const token = bytes => crypto.randomBytes(bytes).toString('hex');

http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    const form = new URLSearchParams(body);
    const roleArn = form.get('RoleArn') || '';
    const session = form.get('RoleSessionName') || '';
    const expiration = new Date(Date.now() + 1000 * Number(form.get('DurationSeconds') || 3600));
    const roleId = 'AROA' + token(8).toUpperCase();
    res.writeHead(200, { 'Content-Type': 'text/xml' });
    res.end(`<AssumeRoleResponse xmlns="https://sts.amazonaws.com/doc/2011-06-15/">
  <AssumeRoleResult>
    <Credentials>
      <AccessKeyId>ASIA${token(8).toUpperCase()}</AccessKeyId>
      <SecretAccessKey>${token(20)}</SecretAccessKey>
      <SessionToken>${token(32)}</SessionToken>
      <Expiration>${expiration.toISOString()}</Expiration>
    </Credentials>
    <AssumedRoleUser>
      <AssumedRoleId>${roleId}:${session}</AssumedRoleId>
      <Arn>${roleArn.replace(':iam:', ':sts:').replace(':role/', ':assumed-role/')}/${session}</Arn>
    </AssumedRoleUser>
  </AssumeRoleResult>
  <ResponseMetadata><RequestId>${crypto.randomUUID()}</RequestId></ResponseMetadata>
</AssumeRoleResponse>`);
  });
}).listen(Number(url.port), url.hostname);
