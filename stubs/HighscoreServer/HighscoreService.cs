// Stand-in for the site's high-score service (App_CMS/services/Game.asmx): an HTTP server on
// 127.0.0.1 that keeps scores in memory and answers the form posts the game sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace HighscoreServer
{
    public class HighscoreService
    {
        private const string ServicePath = "/App_CMS/services/Game.asmx/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<XElement> _scores = new List<XElement>();

        public HighscoreService(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int GamePlays { get; private set; }

        public static void Main(string[] args)
        {
            var service = new HighscoreService(int.Parse(args[0]));
            service.Start();
            Console.WriteLine("high-score service on http://127.0.0.1:" + args[0] + "/");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    try
                    {
                        Answer(context);
                    }
                    catch (HttpListenerException)
                    {
                        // The caller left before its answer was written; the next request is still served.
                    }
                }
            });
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string method = context.Request.HttpMethod == "POST" ? context.Request.Url.AbsolutePath.Replace(ServicePath, "") : "";
            string body = null;
            lock (_scores)
            {
                switch (method)
                {
                    case "FetchHighscores":
                        body = Table(int.Parse(form["level"]));
                        break;
                    case "RegisterHighscore":
                        if (Register(form["username"], int.Parse(form["score"]), form["key"], int.Parse(form["level"])))
                        {
                            body = Table(-1);
                        }
                        break;
                    case "RegisterGamePlay":
                        GamePlays++;
                        body = "<ok />";
                        break;
                }
            }
            context.Response.StatusCode = body != null ? 200 : method == "RegisterHighscore" ? 403 : 404;
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "refused");
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary> Stores a score whose key is the one the game makes from it; refuses any other. </summary>
        private bool Register(string username, int score, string key, int level)
        {
            int expected = (score * (username.Length * 5)) >> 3;
            if (key != expected.ToString())
            {
                return false;
            }
            _scores.Add(new XElement("s", new XAttribute("user", username), new XAttribute("date", DateTime.UtcNow.ToString("s")),
                new XAttribute("score", score), new XAttribute("level", level)));
            return true;
        }

        /// <summary> The scores of one map (all maps for -1), best first. </summary>
        private string Table(int level)
        {
            var rows = _scores.Where(s => level == -1 || (int)s.Attribute("level") == level).OrderByDescending(s => (int)s.Attribute("score"));
            return new XElement("highscores", rows).ToString();
        }
    }
}
