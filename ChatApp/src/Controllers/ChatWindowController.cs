/*
 * Publishes chat messages to a Pusher channel: each controller is bound to one channel name when
 * it is built, and every message model sent through it is forwarded to that channel as a
 * "new_message" event.
 */
namespace ChatApp.Controllers
{
    using ChatApp.Helpers;
    using ChatApp.Models;
    using Newtonsoft.Json;
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    public class ChatWindowController
    {
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly string channelName;

        private readonly PusherServer.Pusher pusher;

        public ChatWindowController(string channelName)
        {
            this.channelName = channelName;

            // One Pusher client is created per controller, using the eu cluster and encrypted
            // transport, and each send reuses it.
            this.pusher = new PusherServer.Pusher(
                "PUSHER_APP_ID",
                "PUSHER_APP_KEY",
                "PUSHER_APP_SECRET",
                new PusherServer.PusherOptions { Cluster = "eu", Encrypted = true }
            );
        }

        public async Task SendMessageAsync(MessageModel model)
        {
            await this.pusher.TriggerAsync(this.channelName, "new_message", model);
        }
    }
}
