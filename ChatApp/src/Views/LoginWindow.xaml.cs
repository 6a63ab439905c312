/*
 * Runs the login screen: a click checks that the credentials are not blank and sends them through
 * iFrameHelper.LoginAsync. On "Success", the JSON in data fills a ChatUserModel,
 * ChatManagementHelper supplies its Id, and the same helper goes on to MainWindow before this
 * window closes. On "Failed", the data text is shown to the user.
 */
using ChatApp.Helpers;
using ChatApp.Models;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using RestSharp;
using Newtonsoft.Json;
using System.Text.Json;

namespace ChatApp.Views
{
    /// <summary>
    /// LoginWindow.xaml etkileşim mantığı
    /// </summary>
    public partial class LoginWindow : Window
    {
        iFrameHelper iFrameHelper;
        public LoginWindow()
        {
            InitializeComponent();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // A new helper is made on each click and kept in the field so the instance that logged
            // in can be handed to MainWindow.
            iFrameHelper = new iFrameHelper();
            string username = UsernameTextBox.Text;
            string password = PasswordTextBox.Password;

            // Blank or whitespace-only input stops here, before any request is sent.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                CustomMessageBox.Show("Kullanıcı Adı ve/veya Şifre boş geçilemez.", this);
                return;
            }

            if (iFrameHelper != null)
            {
                dynamic requestResult = await iFrameHelper.LoginAsync(username, password);

                // A message other than "Success" or "Failed" gives the user no feedback.
                if (requestResult.message == "Success")
                {
                    // A null parse result leaves this window open with no message.
                    dynamic loginResult = Newtonsoft.Json.JsonConvert.DeserializeObject(requestResult.data);

                    if (loginResult != null)
                    {
                        CustomMessageBox.Show("Giriş Başarılı!", this);

                        ChatUserModel chatUser = new ChatUserModel();
                        chatUser.Email = loginResult.eMailAddress;
                        chatUser.Name = loginResult.name;
                        chatUser.Phone = loginResult.phoneNumber;
                        chatUser.Surname = loginResult.surname;
                        chatUser.UserName = loginResult.userName;

                        // The display name joins name and surname, so "A" and "B" give "A B"; a
                        // null reply leaves chatUser.Id unset but login still goes on.
                        var managementData = await ChatManagementHelper.Login(chatUser.UserName, $"{chatUser.Name} {chatUser.Surname}");
                        if (managementData != null)
                        {
                            chatUser.Id = managementData.id;
                        }

                        MainWindow mainWindow = new MainWindow(chatUser, iFrameHelper);
                        mainWindow.Show();
                        this.Close();
                    }
                }
                else if (requestResult.message == "Failed")
                {
                    CustomMessageBox.Show(requestResult.data, this);
                }
            }
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is only called while pressed.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
