// Stand-in for the DDM download server, which can't be had. It answers the calls of the DDM program (plain
// HTTP with XML bodies) from a data folder:
//   customers.xml          <Customers><Customer Number="1001" Password="secret">
//                            <Product Name="ESI[tronic] 2.0" Guid="{...}">
//                              <Contract Id="17" IKey="0x1A2B" SmartIKey="" NepName="PC1" DownloadRestricted="false" Qualifiers="K,W"/>
//                          </Product></Customer></Customers>
//   releases\<product>\<release tag>\   the files of a release, and optionally release.xml:
//                          <Release IsIU="false" DependsOn="1.0.0.0"><File Name="a.bin" Checksum="<SHA-256 hex>"/></Release>
//                          (a file without a checksum there gets the SHA-256 of its content)
//   ServiceInfo\<file>     the service information file
// Calls: GET ping; POST login (<Login><CustomerNumber/><Password/></Login>, answers a session cookie);
// GET products; GET releases?product=&ikey=; GET files/<product>/<release tag>/<file>; GET serviceinfo.
// Every call but ping and login needs the session, and serves only that customer's products.
// Usage: DdmServer <data folder> <prefix>...   e.g. DdmServer C:\DdmData http://127.0.0.1:8085/ddm/
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace DdmServer
{
    public static class Program
    {
        private const string SessionCookie = "DdmSession";

        private static readonly ConcurrentDictionary<string, string> Sessions = new ConcurrentDictionary<string, string>();

        private static string dataFolder;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: DdmServer <data folder> <prefix>...");
                return 1;
            }

            dataFolder = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            foreach (string prefix in args.Skip(1))
            {
                listener.Prefixes.Add(prefix);
            }

            listener.Start();
            Console.WriteLine("Listening on " + string.Join(" ", args.Skip(1)));
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }

            return 0;
        }

        private static void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).ToArray();
                int index = Array.FindLastIndex(path, part => part == "ping" || part == "login" || part == "products" || part == "releases" || part == "files" || part == "serviceinfo");
                string call = index < 0 ? string.Empty : path[index];
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url);
                if (call == "ping")
                {
                    Send(response, new XElement("Ping"));
                    return;
                }

                if (call == "login")
                {
                    var body = XElement.Load(context.Request.InputStream);
                    var customer = FindCustomer((string)body.Element("CustomerNumber"));
                    if (customer == null || (string)customer.Attribute("Password") != (string)body.Element("Password"))
                    {
                        response.StatusCode = 401;
                        return;
                    }

                    string session = Guid.NewGuid().ToString("N");
                    Sessions[session] = (string)customer.Attribute("Number");
                    response.Headers.Add("Set-Cookie", SessionCookie + "=" + session + "; Path=/");
                    Send(response, new XElement("Login"));
                    return;
                }

                string number;
                var cookie = context.Request.Cookies[SessionCookie];
                var products = cookie != null && Sessions.TryGetValue(cookie.Value, out number) ? FindCustomer(number).Elements("Product").ToList() : null;
                if (products == null)
                {
                    response.StatusCode = 401;
                    return;
                }

                string product = call == "releases" ? context.Request.QueryString["product"] : index + 1 < path.Length ? path[index + 1] : null;
                var contracts = products.Where(item => (string)item.Attribute("Name") == product).Elements("Contract").ToList();
                if (call == "products")
                {
                    Send(response, new XElement("Products", products));
                }
                else if (call == "serviceinfo")
                {
                    string folder = Path.Combine(dataFolder, "ServiceInfo");
                    string file = Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
                    if (file == null)
                    {
                        response.StatusCode = 404;
                        return;
                    }

                    response.Headers.Add("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");
                    SendFile(response, file);
                }
                else if (contracts.Count == 0)
                {
                    response.StatusCode = 403;
                }
                else if (call == "releases")
                {
                    // The all-infotype contract asks with an empty key; any other key must be one of the customer's.
                    string ikey = context.Request.QueryString["ikey"] ?? string.Empty;
                    if (ikey.Length > 0 && !contracts.Any(item => string.Equals((string)item.Attribute("IKey"), ikey, StringComparison.OrdinalIgnoreCase)))
                    {
                        response.StatusCode = 403;
                        return;
                    }

                    Send(response, ListReleases(product));
                }
                else if (call == "files" && path.Length == index + 4)
                {
                    string file = Path.Combine(dataFolder, "releases", Path.GetFileName(product), Path.GetFileName(path[index + 2]), Path.GetFileName(path[index + 3]));
                    if (!File.Exists(file))
                    {
                        response.StatusCode = 404;
                        return;
                    }

                    SendFile(response, file);
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try
                {
                    response.StatusCode = 500;
                }
                catch (InvalidOperationException)
                {
                    // The answer had begun.
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is InvalidOperationException)
                {
                    // The client went away, as a cancelled download does.
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private static XElement FindCustomer(string number)
        {
            return XElement.Load(Path.Combine(dataFolder, "customers.xml")).Elements("Customer").FirstOrDefault(item => (string)item.Attribute("Number") == number);
        }

        private static XElement ListReleases(string product)
        {
            var releases = new XElement("Releases");
            string productFolder = Path.Combine(dataFolder, "releases", Path.GetFileName(product));
            if (!Directory.Exists(productFolder))
            {
                return releases;
            }

            foreach (string folder in Directory.GetDirectories(productFolder).OrderBy(item => item))
            {
                string tag = Path.GetFileName(folder);
                string description = Path.Combine(folder, "release.xml");
                var release = File.Exists(description) ? XElement.Load(description) : new XElement("Release");
                var answer = new XElement("Release", new XAttribute("Tag", tag), release.Attribute("IsIU"), release.Attribute("DependsOn"));
                foreach (string file in Directory.GetFiles(folder).Where(item => item != description).OrderBy(item => item))
                {
                    string name = Path.GetFileName(file);
                    var stated = release.Elements("File").FirstOrDefault(item => (string)item.Attribute("Name") == name);
                    answer.Add(new XElement(
                        "File",
                        new XAttribute("Name", name),
                        new XAttribute("Url", "files/" + Uri.EscapeDataString(product) + "/" + Uri.EscapeDataString(tag) + "/" + Uri.EscapeDataString(name)),
                        new XAttribute("Size", new FileInfo(file).Length),
                        new XAttribute("Checksum", (string)stated?.Attribute("Checksum") ?? Checksum(file))));
                }

                releases.Add(answer);
            }

            return releases;
        }

        private static string Checksum(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        private static void Send(HttpListenerResponse response, XElement answer)
        {
            byte[] data = Encoding.UTF8.GetBytes(answer.ToString());
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private static void SendFile(HttpListenerResponse response, string file)
        {
            response.ContentType = "application/octet-stream";
            using (var stream = File.OpenRead(file))
            {
                response.ContentLength64 = stream.Length;
                stream.CopyTo(response.OutputStream);
            }
        }
    }
}
