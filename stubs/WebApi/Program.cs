// Stand-in for the game's PHP web API (the "gameapi" plugin that the game server posts to at
// <web_domain>/wp-content/plugins/gameapi/api/<channel>/<name>.php): an HTTP server on 127.0.0.1 that
// answers the nine endpoints in the XML the game parses, keeping its data in a folder of XML files.
// Usage: dotnet run --project stubs/WebApi -- <port> <dataFolder>
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;

namespace WebApi
{
    /// <summary>
    /// The HTTP side: listens, reads the form fields, hands them to <see cref="Api"/> and logs one line per request.
    /// </summary>
    public static class Program
    {
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: WebApi <port> <dataFolder>");
                return 2;
            }
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Api api = new Api(Path.GetFullPath(args[1]));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("WebApi: listening on http://127.0.0.1:" + port + "/ with data in " + api.DataFolder);
            // One request at a time: the data files are never touched by two requests at once.
            while (listener.IsListening)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Serve(api, ctx); }
                catch (Exception e) { Console.WriteLine("WebApi: " + e.GetType().Name + ": " + e.Message); }
                finally { try { ctx.Response.Close(); } catch (Exception) { } }
            }
            return 0;
        }

        /// <summary>
        /// Answers one request: the endpoint is the last segment of the URL path.
        /// </summary>
        private static void Serve(Api api, HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string name = path.Substring(path.LastIndexOf('/') + 1);
            NameValueCollection fields = ReadFields(req);
            Api.Result result;
            try
            {
                result = api.Handle(name, fields);
            }
            catch (Exception e)
            {
                result = new Api.Result(500, "<response res=\"0\" msg=\"" + Escape(e.Message) + "\"/>", "error " + e.Message);
            }
            byte[] body = Utf8NoBom.GetBytes(result.Body);
            ctx.Response.StatusCode = result.Status;
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + req.HttpMethod + " " + name + " -> " + result.Status + " " + result.Log);
        }

        /// <summary>
        /// Query string fields plus the url-encoded form of the body (what UnityWebRequest.Post sends for a WWWForm).
        /// </summary>
        private static NameValueCollection ReadFields(HttpListenerRequest req)
        {
            NameValueCollection fields = HttpUtility.ParseQueryString(req.Url.Query, Encoding.UTF8);
            if (req.HasEntityBody)
            {
                string body;
                using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                string type = req.ContentType ?? "";
                if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("WebApi: multipart bodies are not read, send a url-encoded form");
                }
                else
                {
                    fields.Add(HttpUtility.ParseQueryString(body, Encoding.UTF8));
                }
            }
            return fields;
        }

        private static string Escape(string s)
        {
            return System.Security.SecurityElement.Escape(s ?? "");
        }

        // ---- Util.encrypt counterpart ----

        /// <summary>
        /// Reverses Util.encrypt: AES-256-CBC, PKCS7, key = SHA-256 of the UTF-8 key string, IV = Base64 <paramref name="ivs"/>,
        /// text = Base64 ciphertext of UTF-8. Returns null if it does not decrypt with that key.
        /// </summary>
        public static string Decrypt(string cipherText, string ivs, string key)
        {
            if (string.IsNullOrEmpty(cipherText) || string.IsNullOrEmpty(ivs)) return null;
            try
            {
                // A '+' sent without url-encoding arrives as a space.
                byte[] data = Convert.FromBase64String(cipherText.Replace(' ', '+'));
                byte[] iv = Convert.FromBase64String(ivs.Replace(' ', '+'));
                using (Aes aes = Aes.Create())
                {
                    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                    byte[] plain = aes.DecryptCbc(data, iv, PaddingMode.PKCS7);
                    return new UTF8Encoding(false, true).GetString(plain);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Salted password hash (PBKDF2-SHA256) as Base64.
        /// </summary>
        public static string HashPassword(string password, byte[] salt)
        {
            return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100000, HashAlgorithmName.SHA256, 32));
        }

        // ---- XML files ----

        /// <summary>
        /// Parses XML text without DTDs or external resources, dropping insignificant whitespace (as the game's LoadXml does).
        /// </summary>
        public static XmlDocument ParseXml(string text)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
            using (XmlReader reader = XmlReader.Create(new StringReader(text), settings))
            {
                doc.Load(reader);
            }
            return doc;
        }

        /// <summary>
        /// Loads an XML file, or null if it does not exist.
        /// </summary>
        public static XmlDocument LoadFile(string path)
        {
            return File.Exists(path) ? ParseXml(File.ReadAllText(path, Encoding.UTF8)) : null;
        }

        /// <summary>
        /// Writes an XML file through a temporary file and a rename, so a reader never sees half a file.
        /// </summary>
        public static void SaveFile(string path, XmlDocument doc)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = Utf8NoBom };
            using (XmlWriter writer = XmlWriter.Create(tmp, settings))
            {
                doc.Save(writer);
            }
            File.Move(tmp, path, true);
        }

        /// <summary>
        /// Sets (or adds) an attribute.
        /// </summary>
        public static void Set(XmlNode node, string name, string value)
        {
            ((XmlElement)node).SetAttribute(name, value);
        }

        /// <summary>
        /// An attribute's value, or null.
        /// </summary>
        public static string Get(XmlNode node, string name)
        {
            XmlAttribute a = node.Attributes?[name];
            return a?.Value;
        }
    }
}
