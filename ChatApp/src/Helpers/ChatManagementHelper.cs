using Newtonsoft.Json;
using RestSharp;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ChatApp.Helpers
{
    /// <summary>
    /// Wraps the chat management service: staff sign-in and sign-out, the chat request lists, the
    /// staff list and a channel's history. Each answer comes back as the parsed JSON (dynamic), or
    /// null when the request fails.
    /// </summary>
    public static class ChatManagementHelper
    {
        private static readonly RestClient _client = CreateClient();

        private static RestClient CreateClient()
        {
            // Read from the working directory, as iFrameHelper reads its own address.
            dynamic loadedData = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText("appconfig.json"));
            return new RestClient(new UriBuilder(loadedData.chatServiceUrl.ToString()).Uri);
        }

        public static async Task<dynamic> Login(string userName, string fullName)
        {
            return await SendAsync("chat/login", Method.Post, new { userName = userName, fullName = fullName });
        }

        public static async Task Logout(string userName, string fullName)
        {
            await SendAsync("chat/logout", Method.Post, new { userName = userName, fullName = fullName });
        }

        public static async Task<dynamic> GetChatRequests()
        {
            return await SendAsync("chat/requests", Method.Get);
        }

        public static async Task<dynamic> GetOldChatRequests()
        {
            return await SendAsync("chat/requests/old", Method.Get);
        }

        public static async Task<dynamic> GetUserList()
        {
            return await SendAsync("chat/users", Method.Get);
        }

        public static async Task<dynamic> GetOldMessagesAsync(string channelName)
        {
            return await SendAsync("chat/messages/" + Uri.EscapeDataString(channelName), Method.Get);
        }

        private static async Task<dynamic> SendAsync(string resource, Method method, object body = null)
        {
            var request = new RestRequest(resource, method);
            if (body != null)
            {
                request.AddJsonBody(body);
            }

            var response = await _client.ExecuteAsync(request);

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<dynamic>(response.Content);
        }
    }
}
