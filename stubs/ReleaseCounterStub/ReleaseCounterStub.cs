// Stand-in, on this machine, for the two servers the program talks to and that cannot be reached
// here: the GitHub releases API of the update check (GET <repo API>/releases/latest and
// GET <repo API>/tags, BackupSyncService.CheckGitHubLatestReleaseAsync) and the usage counter
// (POST <counter base>/<key>/up, AnalyticsService). It listens on http://127.0.0.1:<port>/.
//
//   mono ReleaseCounterStub.exe <port> [tag[=pageUrl] ...]
//
// Each argument after the port is a tag, newest first; with "=pageUrl" it is a published release,
// without it a bare tag. The first release is the latest; with none, /releases/latest answers 404.
// Every POST .../<key>/up adds one to that key's count, answers {"count":n} and prints "<key> n".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace WinBins.Stubs
{
    public sealed class ReleaseCounterStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<KeyValuePair<string, string>> _tags = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.Ordinal);

        public ReleaseCounterStub(int port, IEnumerable<string> tags)
        {
            foreach (var arg in tags)
            {
                int eq = arg.IndexOf('=');
                _tags.Add(eq < 0
                    ? new KeyValuePair<string, string>(arg, null)
                    : new KeyValuePair<string, string>(arg.Substring(0, eq), arg.Substring(eq + 1)));
            }

            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// How many POSTs to .../<paramref name="key"/>/up have arrived.
        /// </summary>
        public int Count(string key)
        {
            lock (_counts)
            {
                return _counts.TryGetValue(key, out int n) ? n : 0;
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch
                {
                    // The listener was closed.
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch
                {
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            string[] segments = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string last = segments.LastOrDefault();
            int status = 200;
            string body;

            if (method == "POST" && last == "up" && segments.Length >= 2)
            {
                string key = Uri.UnescapeDataString(segments[segments.Length - 2]);
                int count;
                lock (_counts)
                {
                    _counts.TryGetValue(key, out count);
                    _counts[key] = ++count;
                }
                Console.WriteLine(key + " " + count);
                body = "{\"count\":" + count + "}";
            }
            else if (method == "GET" && last == "latest" && segments.Length >= 2 && segments[segments.Length - 2] == "releases")
            {
                var release = _tags.FirstOrDefault(t => t.Value != null);
                if (release.Key == null)
                {
                    status = 404;
                    body = "{\"message\":\"Not Found\"}";
                }
                else
                {
                    body = "{\"tag_name\":" + Quote(release.Key) + ",\"html_url\":" + Quote(release.Value) + "}";
                }
            }
            else if (method == "GET" && last == "tags")
            {
                body = "[" + string.Join(",", _tags.Select(t => "{\"name\":" + Quote(t.Key) + "}")) + "]";
            }
            else
            {
                status = 404;
                body = "{\"message\":\"Not Found\"}";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // Slashes stay unescaped, as the GitHub API writes them.
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: ReleaseCounterStub.exe <port> [tag[=pageUrl] ...]");
                return 2;
            }

            using (new ReleaseCounterStub(port, args.Skip(1)))
            {
                Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
