// Stand-in for the PusherClient package: subscribes to channels over Pusher's WebSocket protocol at
// /app/{appKey} and hands each event to the listeners bound to it. It reaches PUSHER_HOST
// (host:port, plain ws) when that is set. Messages are received on a thread of its own, until
// DisconnectAsync closes the connection.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PusherClient
{
    public enum ConnectionState
    {
        Disconnected,
        Connected
    }

    public class PusherException : Exception
    {
        public PusherException(string message) : base(message)
        {
        }
    }

    public class PusherOptions
    {
        public string Cluster { get; set; }
    }

    /// <summary>
    /// Only the data string is carried; the package's PusherEvent also gives the event and channel
    /// names.
    /// </summary>
    public class PusherEvent
    {
        public PusherEvent(string data)
        {
            Data = data;
        }

        public string Data { get; }
    }

    public class Channel
    {
        private readonly ConcurrentDictionary<string, List<Action<PusherEvent>>> listeners = new ConcurrentDictionary<string, List<Action<PusherEvent>>>();

        internal TaskCompletionSource<Channel> Subscribed { get; } = new TaskCompletionSource<Channel>(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Bind(string eventName, Action<PusherEvent> listener)
        {
            listeners.GetOrAdd(eventName, name => new List<Action<PusherEvent>>()).Add(listener);
        }

        internal void Raise(string eventName, string data)
        {
            if (listeners.TryGetValue(eventName, out var bound))
            {
                foreach (var listener in bound.ToArray())
                {
                    listener(new PusherEvent(data));
                }
            }
        }
    }

    public class Pusher
    {
        private readonly string appKey;
        private readonly PusherOptions options;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly ConcurrentDictionary<string, Channel> channels = new ConcurrentDictionary<string, Channel>();

        public event EventHandler<ConnectionState> ConnectionStateChanged;
        public event EventHandler<PusherException> Error;

        public Pusher(string appKey, PusherOptions options)
        {
            this.appKey = appKey;
            this.options = options;
        }

        public async Task ConnectAsync()
        {
            string host = Environment.GetEnvironmentVariable("PUSHER_HOST");
            // The PusherClient package takes its host from PusherOptions and adds protocol and
            // version query parameters; this stub reads PUSHER_HOST instead and adds none.
            string baseUrl = host != null ? "ws://" + host : "wss://ws-" + options.Cluster + ".pusher.com";
            await socket.ConnectAsync(new Uri(baseUrl + "/app/" + appKey), CancellationToken.None).ConfigureAwait(false);

            JObject established = await ReceiveAsync().ConfigureAwait(false);
            if ((string)established["event"] != "pusher:connection_established")
            {
                throw new PusherException("Bağlantı kurulamadı: " + established);
            }
            ConnectionStateChanged?.Invoke(this, ConnectionState.Connected);
            _ = Task.Run(ReceiveLoopAsync);
        }

        public async Task<Channel> SubscribeAsync(string channelName)
        {
            Channel channel = channels.GetOrAdd(channelName, name => new Channel());
            string message = JsonConvert.SerializeObject(new { @event = "pusher:subscribe", data = new { channel = channelName } });
            // The subscribe message goes out on the socket at once, so ConnectAsync must finish
            // first; the PusherClient package keeps subscriptions made earlier and sends them once
            // it connects.
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            return await channel.Subscribed.Task.ConfigureAwait(false);
        }

        public async Task DisconnectAsync()
        {
            if (socket.State == WebSocketState.Open)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
            }
        }

        private async Task ReceiveLoopAsync()
        {
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    JObject message = await ReceiveAsync().ConfigureAwait(false);
                    string channelName = (string)message["channel"];
                    if (channelName == null || !channels.TryGetValue(channelName, out Channel channel))
                    {
                        continue;
                    }

                    string eventName = (string)message["event"];
                    if (eventName == "pusher_internal:subscription_succeeded")
                    {
                        channel.Subscribed.TrySetResult(channel);
                    }
                    else
                    {
                        JToken data = message["data"];
                        channel.Raise(eventName, data?.Type == JTokenType.String ? (string)data : data?.ToString(Formatting.None));
                    }
                }
            }
            catch (Exception e)
            {
                // A connection that DisconnectAsync closed ends without an error.
                if (socket.State != WebSocketState.Closed)
                {
                    Error?.Invoke(this, new PusherException(e.Message));
                }
            }
            // When the socket closes or fails, the loop ends and only reports Disconnected; the
            // PusherClient package would try to reconnect and subscribe again.
            ConnectionStateChanged?.Invoke(this, ConnectionState.Disconnected);
        }

        private async Task<JObject> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using (var text = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        throw new PusherException("Bağlantı kapandı.");
                    }
                    text.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
            }
        }
    }
}
