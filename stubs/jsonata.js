// Evaluation step of the Jsonata.Net.Native stand-in: reads a JSON-encoded expression line and
// the JSON input from standard input, prints the result as JSON ("null" for no result), and
// exits 1 with jsonata's message on a parse or evaluation error.
const jsonata = require('jsonata');

let text = '';
process.stdin.setEncoding('utf8');
process.stdin.on('data', chunk => { text += chunk; });
process.stdin.on('end', async () => {
  const newline = text.indexOf('\n');
  try {
    const result = await jsonata(JSON.parse(text.slice(0, newline))).evaluate(JSON.parse(text.slice(newline + 1)));
    process.stdout.write(result === undefined ? 'null' : JSON.stringify(result));
  } catch (e) {
    process.stderr.write(e.message + '\n');
    process.exit(1);
  }
});
