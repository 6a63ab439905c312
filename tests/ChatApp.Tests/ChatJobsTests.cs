using ChatApp.Controllers;
using ChatApp.Helpers;
using ChatApp.Models;
using Newtonsoft.Json;
using PusherClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ChatApp.Tests
{
    /// <summary>
    /// One test a job, each calling the ChatApp classes as the windows call them.
    /// </summary>
    public class ChatJobsTests : IClassFixture<ChatServiceFixture>
    {
        [Fact]
        public async Task SignInAndOut()
        {
            var helper = new iFrameHelper();
            dynamic failed = await helper.LoginAsync("ayse", "yanlis");
            Assert.Equal("Failed", (string)failed.message);
            Assert.False(string.IsNullOrEmpty((string)failed.data));

            dynamic result = await helper.LoginAsync("ayse", "ayse123");
            Assert.Equal("Success", (string)result.message);
            dynamic loginResult = JsonConvert.DeserializeObject((string)result.data);
            var chatUser = new ChatUserModel
            {
                Email = loginResult.eMailAddress,
                Name = loginResult.name,
                Phone = loginResult.phoneNumber,
                Surname = loginResult.surname,
                UserName = loginResult.userName
            };
            Assert.Equal(("ayse", "Ayşe Yılmaz", "ayse@destek.example", "5550000001"),
                (chatUser.UserName, chatUser.Name + " " + chatUser.Surname, chatUser.Email, chatUser.Phone));

            string fullName = $"{chatUser.Name} {chatUser.Surname}";
            // The full name is Name, a space, then Surname, and IsOnline later looks up the staff
            // entry by exactly that string.
            dynamic managementData = await ChatManagementHelper.Login(chatUser.UserName, fullName);
            chatUser.Id = managementData.id;
            Assert.True(chatUser.Id > 0);
            Assert.True(await IsOnline(fullName));

            // Logout only clears IsOnline and keeps the entry, so IsOnline can still find it;
            // Single would throw if the entry were gone.
            await ChatManagementHelper.Logout(chatUser.UserName, fullName);
            Assert.False(await IsOnline(fullName));
            await helper.LogoutAsync();
        }

        [Fact]
        public async Task RequestLists()
        {
            List<ChatRequestModel> waiting = ToRequests(await ChatManagementHelper.GetChatRequests());
            List<ChatRequestModel> missed = ToRequests(await ChatManagementHelper.GetOldChatRequests());

            Assert.NotEmpty(waiting);
            Assert.NotEmpty(missed);
            Assert.All(waiting, request => Assert.Equal("Bekliyor", request.ChatStatus));
            Assert.All(missed, request => Assert.Equal("Cevapsız", request.ChatStatus));
            Assert.All(waiting.Concat(missed), request =>
            {
                Assert.True(request.MessageRequestId > 0);
                Assert.False(string.IsNullOrEmpty(request.ChannelName));
                Assert.False(string.IsNullOrEmpty(request.SelectedTopic));
                Assert.False(string.IsNullOrEmpty(request.UserName));
            });
        }

        [Fact]
        public async Task PredefinedReplies()
        {
            dynamic requestResult = await new iFrameHelper().GetReplyData();
            Assert.Equal("Success", (string)requestResult.message);

            List<dynamic> replyData = JsonConvert.DeserializeObject<List<dynamic>>((string)requestResult.data);
            Assert.NotEmpty(replyData);
            foreach (var reply in replyData)
            {
                // Each reply record must have a non-empty value under this field key.
                Assert.False(string.IsNullOrEmpty(reply["f644c70c-dc0b-442c-acc5-32df15fe4abb"].ToString()));
            }
        }

        [Fact]
        public async Task ChatThroughChannelAndHistory()
        {
            // A new channel each run keeps histories from other runs out of the count of two
            // checked below.
            string channelName = "ziyaretci-" + Guid.NewGuid().ToString("N");
            var pusher = new Pusher("YOUR_PUSHER_APP_KEY", new PusherOptions { Cluster = "eu" });
            await pusher.ConnectAsync();
            // SubscribeAsync returns only after subscription_succeeded, and nothing is sent until
            // after Bind, so no message can arrive before the listener exists.
            Channel channel = await pusher.SubscribeAsync(channelName);
            var received = new List<MessageModel>();
            var bothReceived = new TaskCompletionSource<bool>();
            channel.Bind("new_message", data =>
            {
                // This runs on the client's receive thread, one event at a time and in arrival
                // order, so the second message completes the wait.
                received.Add(JsonConvert.DeserializeObject<MessageModel>(data.Data));
                if (received.Count == 2)
                {
                    bothReceived.SetResult(true);
                }
            });

            var controller = new ChatWindowController(channelName);
            foreach (string text in new[] { "Merhaba", "Nasıl yardımcı olabilirim?" })
            {
                await controller.SendMessageAsync(new MessageModel
                {
                    User = new ChatUserModel { Id = 1, Name = "Ayşe", Surname = "" },
                    Message = text,
                    ChannelName = channelName,
                    SelectedTopic = "Sipariş",
                    Source = "fromApp"
                });
            }

            // If both messages have not arrived within ten seconds, WaitAsync throws
            // TimeoutException and the test fails.
            await bothReceived.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { "Merhaba", "Nasıl yardımcı olabilirim?" }, received.Select(message => message.Message));
            Assert.All(received, message => Assert.Equal(("Ayşe", channelName, "Sipariş"), (message.User.Name, message.ChannelName, message.SelectedTopic)));

            dynamic history = await ChatManagementHelper.GetOldMessagesAsync(channelName);
            // The relay endpoint stores a new_message in the history before broadcasting it, so
            // once both messages have been received, both are already stored.
            Assert.Equal(2, (int)history.Count);
            // from, content and source are taken from User.Name, Message and Source of each
            // message; Results.Json writes the record's properties in camelCase.
            Assert.Equal(("Ayşe", "Merhaba", "fromApp"), ((string)history[0].from, (string)history[0].content, (string)history[0].source));
            Assert.Equal("Nasıl yardımcı olabilirim?", (string)history[1].content);
        }

        private static async Task<bool> IsOnline(string fullName)
        {
            dynamic userList = await ChatManagementHelper.GetUserList();
            var users = new List<UserModel>();
            foreach (var user in userList)
            {
                users.Add(new UserModel { FullName = user.fullName, IsOnline = user.isOnline });
            }
            // Single throws if no entry, or more than one, has this full name.
            return users.Single(user => user.FullName == fullName).IsOnline;
        }

        /// <summary>
        /// The service's fullName fills UserName, topic fills SelectedTopic and id fills
        /// MessageRequestId.
        /// </summary>
        private static List<ChatRequestModel> ToRequests(dynamic requests)
        {
            var models = new List<ChatRequestModel>();
            foreach (var chatRequest in requests)
            {
                models.Add(new ChatRequestModel
                {
                    ChannelName = chatRequest.channelName,
                    MessageRequestId = chatRequest.id,
                    SelectedTopic = chatRequest.topic,
                    UserName = chatRequest.fullName,
                    ChatStatus = chatRequest.chatStatus,
                });
            }
            return models;
        }
    }
}
