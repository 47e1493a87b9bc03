using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace WebPortal.Models
{
    /// <summary>
    /// Connection data for the browser HTML5 client. Values are placed between single quotes in a
    /// JavaScript snippet; the credentials, which users type, are escaped for it.
    /// </summary>
    public class Html5ConnectionString
    {
        public string Domain { get; set; } = "";
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Code { get; set; } = "";
        public string Server { get; set; } = "";
        public int Port { get; set; } = 3389;
        public int Webport { get; set; } = 3389;
        public string ApplicationName { get; set; } = "";
        public string ApplicationPath { get; set; } = "";
        public string ApplicationStartup { get; set; } = "";
        public string ApplicationCmdLine { get; set; } = "";

        /// <summary>
        /// Retrieves the encoded Html5 connection to be used to launch a remote application.
        /// Generates a random number of 3 digits added to params name
        /// (window.randomnum, window.domain, window.user, window.pass, window.code, window.server,
        /// window.port, window.webport, window.lang, and window.cmdline)
        /// to make challenging the password rapidly on JS side
        /// </summary>
        public string Get(bool isEncryptionEnabled)
        {
            // Set double quote to escape quotes in the command line arguments without htmlencoding
            // It is a workaround to be able to retrieve double quote and htmlencoding
            var applicationCmdLine = ApplicationCmdLine;
            if (!string.IsNullOrEmpty(applicationCmdLine) && applicationCmdLine.EndsWith("\""))
            {
                // Example: a command line ending in "b" becomes "b"\" before it is embedded.
                applicationCmdLine = applicationCmdLine + "\\\"";
            }

            // Generate a random number between 0 and 999 (3 digits max)
            int randomNumFor3Digits = RandomNumberGenerator.GetInt32(0, 1000);

            StringBuilder codeBuilder = new StringBuilder();
            // Range 0 to 999, drawn from a cryptographic generator.
            codeBuilder.Append($"window.randomnum='{randomNumFor3Digits}';");

            // The credentials are typed by users, so they are escaped for the single-quoted literals.
            var domain = HttpUtility.JavaScriptStringEncode(Domain);
            var username = HttpUtility.JavaScriptStringEncode(Username);
            var password = HttpUtility.JavaScriptStringEncode(Password);

            if (!isEncryptionEnabled)
            {
                codeBuilder.Append($"window.domain='{domain}';");
                codeBuilder.Append($"window.user='{username}';");
                codeBuilder.Append($"window.pass='{password}';");
            }
            else
            {
                // With encryption enabled the values get a "[-1" prefix; the values themselves are
                // only escaped here.
                codeBuilder.Append($"window.domain='[-1{domain}';");
                codeBuilder.Append($"window.user='[-1{username}';");
                codeBuilder.Append($"window.pass='[-1{password}';");
            }

            codeBuilder.Append($"window.code='{Code}';");
            codeBuilder.Append($"window.server='{Server}';");
            codeBuilder.Append($"window.port='{Port}';");
            codeBuilder.Append($"window.webport='{Webport}';");
            codeBuilder.Append($"window.lang='as_browser';");
            // Path, startup and arguments share one field separated by '|', so any '|' inside them
            // would shift the parts.
            codeBuilder.Append($"window.cmdline='{ApplicationPath}|{ApplicationStartup}|{applicationCmdLine}';");
            codeBuilder.Append($"document.title='{ApplicationName}';");
            string concatParams = codeBuilder.ToString();

            return EncodeHtml5ConnectionString(concatParams);
        }

        /// <summary>
        /// Encodes an HTML5 connection string for special characters.
        /// </summary>
        /// <param name="input">The HTML5 connection string to be encoded.</param>
        /// <returns>The encoded HTML5 connection string.</returns>
        private static string EncodeHtml5ConnectionString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }

            // Replace special characters to avoid errors on javascript side
            string urlEncoded = HttpUtility.UrlEncode(input);

            // Encode the string with Base64 in the js side
            byte[] stringBytes = Encoding.UTF8.GetBytes(urlEncoded);
            string encodedConnectionString = Convert.ToBase64String(stringBytes);

            // Base64 padding '=' becomes '_', e.g. "YWI=" becomes "YWI_". The reader has to map it
            // back before decoding.
            return encodedConnectionString.Replace("=", "_");
        }
    }
}
