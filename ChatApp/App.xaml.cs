using System.Windows;

namespace ChatApp
{
    /// <summary>
    /// App.xaml etkileşim mantığı
    /// </summary>
    public partial class App : Application
    {
    }
}
