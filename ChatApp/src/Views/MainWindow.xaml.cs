/*
 * A WPF main window that shows three grids: pending chat requests, missed chat requests and users.
 * A 10-second DispatcherTimer refreshes them by polling ChatManagementHelper. Each grid is bound
 * once in the constructor to its own ObservableCollection, and every refresh clears and refills
 * that same instance so the binding stays live. A Pusher connection is opened at construction
 * without being awaited. Double-clicking a request opens an owned ChatWindow, and the logout image
 * signs the user out and shuts the application down.
 */
using ChatApp.Helpers;
using ChatApp.Models;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using PusherClient;

namespace ChatApp.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound to ChatRequestsGrid in the constructor and rebuilt by GetChatRequests on each
        /// refresh.
        /// </summary>
        private ObservableCollection<ChatRequestModel> chatRequests;
        private ObservableCollection<ChatRequestModel> missedChatRequests;
        private ObservableCollection<UserModel> users;
        private Pusher pusher;
        private ChatUserModel _chatUser;
        /// <summary>
        /// Used only at logout, after the server logout call.
        /// </summary>
        private iFrameHelper _iframeHelper;
        private DispatcherTimer _timer;

        public MainWindow(ChatUserModel chatUser, iFrameHelper iFrameHelper)
        {
            InitializeComponent();

            chatRequests = new ObservableCollection<ChatRequestModel>();
            // The grid keeps this exact instance, so refreshes must mutate it rather than assign a
            // new collection, or the grid would stop updating.
            ChatRequestsGrid.ItemsSource = chatRequests;

            missedChatRequests = new ObservableCollection<ChatRequestModel>();
            MissedRequestsGrid.ItemsSource = missedChatRequests;

            users = new ObservableCollection<UserModel>();
            UserListGrid.ItemsSource = users;

            _chatUser = chatUser;

            _iframeHelper = iFrameHelper;


            // InitializePusher is async void, so the constructor continues, and the timer starts,
            // before the connection completes.
            InitializePusher();


            // Ticks run on the UI thread. The first tick comes about 10 seconds after Start, and
            // Window_IsVisibleChanged fills the request grids before then.
            _timer = new DispatcherTimer();
            _timer.Tick += _timer_Tick;
            _timer.Interval = TimeSpan.FromSeconds(10); // Her 10 sn

            // Zamanlayıcıyı başlatıyoruz
            _timer.Start();

        }

        /// <summary>
        /// The three refreshes run one after another, each awaiting its helper call before touching
        /// its collection.
        /// </summary>
        private async void _timer_Tick(object sender, EventArgs e)
        {
            await GetChatRequests();
            await GetOldChatRequests();
            await GetUserList();

        }

        private async void LogoutImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The server logout is skipped without a user, but the iframe logout and shutdown
            // still run. Shutdown comes last so both awaits finish first.
            if (_chatUser != null)
            {
                // The second argument joins name and surname with one space, e.g. Name "A" and
                // Surname "B" give "A B".
                await ChatManagementHelper.Logout(_chatUser.UserName, _chatUser.Name + " " + _chatUser.Surname);
            }

            await _iframeHelper.LogoutAsync();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Starts true. The first click sets soundOn.png and flips the flag to false, and the next
        /// sets soundOff.png and flips it back.
        /// </summary>
        bool isSoundOn = true;
        private void SoundImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Image image)
            {
                if (isSoundOn)
                {
                    image.Source = new BitmapImage(new Uri("/img/soundOn.png", UriKind.Relative));
                }
                else
                {
                    image.Source = new BitmapImage(new Uri("/img/soundOff.png", UriKind.Relative));
                }
                isSoundOn = !isSoundOn;
            }

        }

        private async void InitializePusher()
        {
            pusher = new Pusher("YOUR_PUSHER_APP_KEY", new PusherOptions { Cluster = "eu" });

            pusher.ConnectionStateChanged += (object sender, ConnectionState state) =>
            {
                // Pusher raises these events off the UI thread, so any UI work is marshalled
                // through Dispatcher.Invoke.
                this.Dispatcher.Invoke(() =>
                {

                });
            };

            pusher.Error += (object sender, PusherException error) =>
            {
                this.Dispatcher.Invoke(() =>
                {

                });
            };

            await pusher.ConnectAsync();
        }
        private async Task GetOldChatRequests()
        {
            // Fills the missed-requests grid using the same clear-then-refill steps as
            // GetChatRequests.
            dynamic requests = await ChatManagementHelper.GetOldChatRequests();

            // Clearing runs after the await, so a failed-empty or null response still wipes the
            // previous rows.
            if(missedChatRequests.Count > 0)
                missedChatRequests.Clear();

            if (requests == null)
            {
                return;
            }

            // Count is resolved at runtime against whatever collection type the helper returns.
            if (requests.Count == 0)
            {
                return;
            }

            foreach (var chatRequest in requests)
            {
                // Each row is added through the dispatcher. When called from the UI thread, Invoke
                // runs the lambda synchronously.
                Dispatcher.Invoke(() =>
                {
                    // Fields are read by dynamic member access on each item: channelName, id,
                    // topic, fullName and chatStatus.
                    missedChatRequests.Add(new ChatRequestModel
                    {
                        ChannelName = chatRequest.channelName,
                        MessageRequestId = chatRequest.id,
                        SelectedTopic = chatRequest.topic,
                        UserName = chatRequest.fullName,
                        ChatStatus = chatRequest.chatStatus,
                    });
                });

            }


        }
        /// <summary>
        /// The list is cleared once the request returns, right before the rows are added, so two
        /// refreshes that overlap do not both add their rows; if the call returns null or an empty
        /// list the grid stays empty until the next tick instead of keeping stale rows.
        /// </summary>
        private async Task GetChatRequests()
        {
            dynamic requests = await ChatManagementHelper.GetChatRequests();

            // Her seferinde data silsin
            if (chatRequests.Count > 0)
                chatRequests.Clear();

            if (requests == null)
            {
                return;
            }

            if (requests.Count == 0)
            {
                return;
            }

            foreach (var chatRequest in requests)
            {
                Dispatcher.Invoke(() =>
                {
                    chatRequests.Add(new ChatRequestModel
                    {
                        ChannelName = chatRequest.channelName,
                        MessageRequestId = chatRequest.id,
                        SelectedTopic = chatRequest.topic,
                        UserName = chatRequest.fullName,
                        ChatStatus = chatRequest.chatStatus,
                    });
                });

            }


        }
        private async Task GetUserList()
        {
            // Same clear-then-refill pattern for the users grid, mapping only fullName and
            // isOnline.
            dynamic userList = await ChatManagementHelper.GetUserList();

            if(users.Count > 0)
                users.Clear();

            if (userList == null)
            {
                return;
            }

            if (userList.Count == 0)
            {
                return;
            }

            // Gelen kullanıcı listesini arayüzde göster
            foreach (var user in userList)
            {
                Dispatcher.Invoke(() =>
                {
                    users.Add(new UserModel
                    {
                        FullName = user.fullName,
                        IsOnline = user.isOnline,
                    });
                });

            }


        }


        /// <summary>
        /// Opens a chat only for a selected row; a row with no channel name or topic opens no window.
        /// </summary>
        private void ChatRequestsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // SelectedItem is null when nothing is selected, and the as cast also yields null for
            // a non-ChatRequestModel row.
            var selectedRequest = ChatRequestsGrid.SelectedItem as ChatRequestModel;
            if (selectedRequest != null)
            {
                if (string.IsNullOrEmpty(selectedRequest.ChannelName))
                {
                    return;
                }

                if (string.IsNullOrEmpty(selectedRequest.SelectedTopic))
                {
                    return;
                }

                // Each double-click creates a new window, even for a channel already open. Setting
                // Owner keeps it tied to this window.
                ChatWindow childWindow = new ChatWindow(selectedRequest.ChannelName, selectedRequest.SelectedTopic, _chatUser);
                childWindow.Owner = this; // Ana pencereyi belirt.
                childWindow.Show(); // Yeni pencereyi göster.
            }

        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held, so the state is checked before calling
            // it.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }

        }

        /// <summary>
        /// Fires on both show and hide. It refreshes missed then pending requests, but not the user
        /// list, which waits for the timer.
        /// </summary>
        private async void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            await GetOldChatRequests();
            await GetChatRequests();
        }
    }
}
