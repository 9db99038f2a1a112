// Stand-in for the company's print web service, which can't be had here: a small working
// replacement written from the client's calls. It serves the orders of a JSON data file, issues
// tokens, and refuses every machine registration. See the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace PrintService
{
    /// <summary>
    /// A background thread takes requests one at a time from the HttpListener and answers each with
    /// JSON whose state is 0 unless a branch sets it. Token and registration requests skip the
    /// token check; every other request must carry the token issued last, since each token request
    /// replaces lastToken and an earlier token gets state 10012. Ids posted to updateStatus join
    /// Printed and drop out of later queue lists. Stop closes the listener, so GetContext throws
    /// and the thread returns.
    /// </summary>
    public class PrintServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject queues;
        private readonly JObject orders;
        private string lastToken = Guid.NewGuid().ToString("N");

        /// <summary>The print ids marked printed through updateStatus.</summary>
        public HashSet<string> Printed { get; } = new HashSet<string>();

        /// <summary>The sign-in key of the last token request, as its token header carried it.</summary>
        public string LastTokenKey { get; private set; }

        public PrintServer(string prefix, string dataFile)
        {
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            queues = (JObject)data["queues"];
            orders = (JObject)data["orders"];
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : "orders.json";
            string prefix = args.Length > 1 ? args[1] : "http://localhost:8090/print/";
            new PrintServer(prefix, dataFile).Start();
            Console.WriteLine("Print service on {0}, orders from {1}", prefix, dataFile);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string last = path.Substring(path.LastIndexOf('/') + 1);
            JObject answer = new JObject(new JProperty("state", 0));
            string done;

            if (request.HttpMethod == "GET" && path.EndsWith("token"))
            {
                LastTokenKey = request.Headers["token"];
                lastToken = Guid.NewGuid().ToString("N");
                answer["data"] = new JObject(new JProperty("token", lastToken),
                    new JProperty("expireTime", DateTime.Now.AddHours(2).ToString("yyyy-MM-dd HH:mm:ss")));
                done = "issued a new token";
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("reg"))
            {
                System.Collections.Specialized.NameValueCollection form = ReadForm(request);
                string idcode = form["idcode"];
                answer["state"] = 1;
                answer["msg"] = string.Format("Registration of {0} with code {1} refused.", idcode, form["rcode"]);
                done = "refused the registration of " + idcode;
            }
            else if (request.Headers["token"] != lastToken)
            {
                answer["state"] = 10012;
                done = "refused an outdated token";
            }
            else if (request.HttpMethod == "GET" && path.Contains("/toBePrint/"))
            {
                JToken queue = queues[last];
                List<string> ids = queue == null ? new List<string>()
                    : queue.Select(id => (string)id).Where(id => !Printed.Contains(id)).ToList();
                answer["data"] = new JArray(ids.Select(id => new JObject(new JProperty("printId", id))));
                done = string.Format("queue {0}: {1} to print", last, ids.Count);
            }
            else if (request.HttpMethod == "GET" && path.Contains("/report/") && orders[last] != null)
            {
                answer["data"] = orders[last];
                done = "sent order " + last;
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("updateStatus"))
            {
                string id = ReadForm(request)["id"];
                Printed.Add(id);
                done = "marked " + id + " printed";
            }
            else
            {
                answer["state"] = 1;
                answer["msg"] = "Not found.";
                done = "not found";
            }

            Console.WriteLine("{0} {1}: {2}", request.HttpMethod, path, done);
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static System.Collections.Specialized.NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }
    }
}
