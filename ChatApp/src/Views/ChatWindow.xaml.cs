/*
 * Shows a live chat for one channel and sends the user's messages to it. The constructor binds the
 * message list and starts two async tasks: a Pusher subscription that appends incoming messages,
 * and a fetch of predefined replies for the combo box. When the window loads, earlier messages are
 * fetched and appended to the same list. Typed text and chosen replies are both wrapped in a
 * MessageModel and passed to ChatWindowController. A received message with a fixed session-end
 * text closes the window, and closing disconnects Pusher.
 */
using ChatApp.Controllers;
using ChatApp.Helpers;
using ChatApp.Models;
using Newtonsoft.Json;
using PusherClient;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ChatApp.Views
{
    /// <summary>
    /// Interaction logic for ChatWindow.xaml
    /// </summary>
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// Bound to MessagesListBox and filled by live events and by loaded history. It is only
        /// changed on the UI thread, through Dispatcher.Invoke or an await continuation from a UI
        /// handler.
        /// </summary>
        private ObservableCollection<MessageModel> messages;
        private ObservableCollection<string> predefinedMessages;
        /// <summary>
        /// The combo box can bind to this through DataContext = this. GetReplyData fills it after
        /// the constructor returns.
        /// </summary>
        public ObservableCollection<string> PredefinedMessages
        {
            get { return predefinedMessages; }
            set { predefinedMessages = value; }
        }

        private Channel channel;
        private string _channelName;
        private string _selectedTopic;
        private ChatUserModel _user;
        private ChatWindowController chatWindowController;
        /// <summary>
        /// Both collections must exist, and messages must be bound, before InitializePusher and
        /// GetReplyData run, because those methods append to them.
        /// </summary>
        public ChatWindow(string channelName, string selectedTopic, ChatUserModel chatUser)
        {
            InitializeComponent();
            DataContext = this;
            messages = new ObservableCollection<MessageModel>();
            predefinedMessages = new ObservableCollection<string>();
            MessagesListBox.ItemsSource = messages;
            _channelName = channelName;
            _selectedTopic = selectedTopic;
            chatWindowController = new ChatWindowController(channelName);
            _user = chatUser;
            InitializePusher(channelName);
            GetReplyData();
        }

        /// <summary>
        /// As async void, this runs only up to its first await and then returns to the constructor.
        /// Exceptions after that point are not seen by the caller.
        /// </summary>
        private async void InitializePusher(string channelName)
        {
            var options = new PusherOptions
            {
                Cluster = "eu",
            };

            Pusher pusher = new Pusher("YOUR_PUSHER_APP_KEY", options);
            pusher.ConnectionStateChanged += (sender, state) =>
            {
                Dispatcher.Invoke(() =>
                {
                });
            };
            pusher.Error += (sender, error) =>
            {
                Dispatcher.Invoke(() =>
                {
                });
            };
            // Closing the window, by logout or at the end of the session, closes the connection too,
            // so no more events reach the closed window.
            Closed += async (sender, e) => await pusher.DisconnectAsync();

            await pusher.ConnectAsync();
            // The subscription is awaited, so this method only continues once the channel exists,
            // and Bind below never sees a null channel, while the window stays responsive.
            channel = await pusher.SubscribeAsync(channelName);
            channel.Bind("new_message", data =>
            {
                // Each event's Data is a JSON string holding one MessageModel. Pusher raises the
                // event off the UI thread, so the work below is marshalled through the Dispatcher.
                var messageData = JsonConvert.DeserializeObject<MessageModel>(data.Data);
                Dispatcher.Invoke(() =>
                {
                    // The fixed session-end text is handled as a signal and is never added to the
                    // list. It shows a notice owned by this window and then closes the window,
                    // which also disconnects Pusher.
                    if (messageData.Message == "Oturum sonlandırıldı.")
                    {
                        CustomMessageBox.Show("Kullanıcı oturumu sonlandırdı.", this);
                        Close();
                    }
                    else
                    {
                        messages.Add(messageData);
                    }
                });
            });
        }

        /// <summary>
        /// Empty text sends nothing. The box is cleared only after the send completes, so if the
        /// send throws, the typed text stays in the box.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            string message = MessageTextBox.Text;
            if (!string.IsNullOrEmpty(message)) 
            {
                // A copy of the user with Surname set to empty. Source "fromApp" marks the message
                // as coming from this client.
                ChatUserModel user = new ChatUserModel() 
                { 
                    Id=_user.Id, 
                    Email=_user.Email,
                    Phone=_user.Phone,
                    Name=_user.Name,
                    Surname=""
                };
                MessageModel payload = new MessageModel()
                {
                    User=user,
                    Message=message,
                    ChannelName=_channelName,
                    SelectedTopic=_selectedTopic,
                    Source="fromApp"
                };
                await chatWindowController.SendMessageAsync(payload);
                MessageTextBox.Clear();
            }
        }

        /// <summary>
        /// A selection is sent at once. A cleared selection makes SelectedItem null, which the
        /// pattern test skips.
        /// </summary>
        private async void PredefinedMessagesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PredefinedMessagesComboBox.SelectedItem is string selectedItem)
            {
                ChatUserModel user = new ChatUserModel()
                {
                    Id = _user.Id,
                    Email = _user.Email,
                    Phone = _user.Phone,
                    Name = _user.Name,
                    Surname = ""
                };
                MessageModel payload = new MessageModel()
                {
                    User = user,
                    Message = selectedItem,
                    ChannelName = _channelName,
                    SelectedTopic = _selectedTopic,
                    Source = "fromApp"
                };
                await chatWindowController.SendMessageAsync(payload);
            }
        }

        /// <summary>
        /// The result is read dynamically. message is compared with "Success" or "Failed", and data
        /// is a JSON array string.
        /// </summary>
        private async void GetReplyData()
        {
            iFrameHelper iFrameHelper = new iFrameHelper();
            dynamic requestResult = await iFrameHelper.GetReplyData();

            if(requestResult.message == "Success")
            {
                dynamic replyData = JsonConvert.DeserializeObject<List<dynamic>>(requestResult.data);
                if (replyData != null)
                {
                    foreach (var reply in replyData)
                    {
                        // Each reply adds the text stored under this fixed key, in the order the
                        // array gives.
                        predefinedMessages.Add(reply["f644c70c-dc0b-442c-acc5-32df15fe4abb"].ToString());
                    }
                }
            }
            else
            {
                // On "Failed" a single notice entry is shown in the list. Any other message leaves
                // the list empty.
                if(requestResult.message == "Failed")
                {
                    predefinedMessages.Add("Önceden tanımlanmış mesajlar yüklenemedi.");
                }
            }
        }

        private void LogoutImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dynamic data = await ChatManagementHelper.GetOldMessagesAsync(_channelName);

            if(data != null)
            {
                foreach(var message in data)
                {
                    // History items supply only content, source and from, so the user gets Id 0,
                    // from as Name, and empty strings for the other fields.
                    messages.Add(new MessageModel() { ChannelName = _channelName, SelectedTopic = _selectedTopic, Message = (string)message.content, Source = (string)message.source, User = new ChatUserModel() { Id = 0, Email = "", Name = (string)message.from, Phone = "", Surname = "", UserName = "" }, });
                }
            }

        }

    }
}
