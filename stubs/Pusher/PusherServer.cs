// Stand-in for the PusherServer package: triggers an event on a channel through the Pusher REST
// endpoint /apps/{appId}/events. It reaches PUSHER_HOST (host:port, plain http) when that is set.
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace PusherServer
{
    public class PusherOptions
    {
        public string Cluster { get; set; }
        public bool Encrypted { get; set; }
    }

    public class Pusher
    {
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly string appId;
        private readonly PusherOptions options;

        /// <summary>
        /// appKey and appSecret are ignored; the PusherServer package uses them to sign each
        /// request, while this stub sends it unsigned.
        /// </summary>
        public Pusher(string appId, string appKey, string appSecret, PusherOptions options)
        {
            this.appId = appId;
            this.options = options;
        }

        public async Task<HttpResponseMessage> TriggerAsync(string channelName, string eventName, object data)
        {
            string host = Environment.GetEnvironmentVariable("PUSHER_HOST");
            string baseUrl = host != null ? "http://" + host : "https://api-" + this.options.Cluster + ".pusher.com";
            string body = JsonConvert.SerializeObject(new
            {
                name = eventName,
                channel = channelName,
                data = JsonConvert.SerializeObject(data)
            });

            var response = await httpClient.PostAsync(
                baseUrl + "/apps/" + this.appId + "/events",
                new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            return response.EnsureSuccessStatusCode();
        }
    }
}
