// Stand-in for Jsonata.Net.Native (not served here). The evaluation is done by npm's jsonata
// under Node.js: jsonata.js, beside the built program with node_modules/jsonata, reads the
// expression and the input on its standard input and prints the result as JSON text.
using System;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;

namespace Jsonata.Net.Native
{
    public class JsonataQuery
    {
        private readonly string expression;

        public JsonataQuery(string expression)
        {
            this.expression = expression;
        }

        /// <summary>
        /// Returns the result as JSON text, "null" when the expression yields nothing; throws with
        /// jsonata's message when the expression does not parse or the evaluation fails.
        /// </summary>
        public string Eval(string jsonInput)
        {
            var startInfo = new ProcessStartInfo("node", "jsonata.js")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (Process node = Process.Start(startInfo))
            {
                byte[] request = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(expression) + "\n" + jsonInput);
                node.StandardInput.BaseStream.Write(request, 0, request.Length);
                node.StandardInput.Close();
                var error = node.StandardError.ReadToEndAsync();
                string result = node.StandardOutput.ReadToEnd();
                node.WaitForExit();
                if (node.ExitCode != 0)
                    throw new InvalidOperationException(error.Result.Trim());
                return result;
            }
        }
    }
}
