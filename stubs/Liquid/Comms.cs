// Stand-in for the Liquid library's Comms: a form-encoded HTTP request whose response text is
// handed to ResponseComplete on the game's thread (the dispatcher that each frame drains).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace Liquid.Components
{
    public class HttpResponseCompleteEventArgs : EventArgs
    {
        public HttpResponseCompleteEventArgs(string response) { Response = response; }
        public string Response { get; }
    }

    public delegate void HttpResponseCompleteEventHandler(HttpResponseCompleteEventArgs e);

    public class Comms
    {
        private static readonly HttpClient Client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly Uri _uri;
        private readonly string _method;
        private readonly KeyValuePair<string, string>[] _fields;

        public Comms(Uri uri, string method, bool useCache, params KeyValuePair<string, string>[] fields)
        {
            _uri = uri;
            _method = method;
            _fields = fields;
        }

        public event HttpResponseCompleteEventHandler ResponseComplete;

        /// <summary> Sends the request; a failed one writes a line to stderr and raises nothing. </summary>
        public void Execute(object tag)
        {
            var request = new HttpRequestMessage(new HttpMethod(_method), _uri) { Content = new FormUrlEncodedContent(_fields) };
            Task.Run(async () =>
            {
                try
                {
                    using (var response = await Client.SendAsync(request))
                    {
                        response.EnsureSuccessStatusCode();
                        string text = await response.Content.ReadAsStringAsync();
                        Deployment.Current.Dispatcher.BeginInvoke(() => ResponseComplete?.Invoke(new HttpResponseCompleteEventArgs(text)));
                    }
                }
                catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException)
                {
                    Console.Error.WriteLine("request failed: " + _uri + ": " + error.Message);
                }
            });
        }
    }
}
