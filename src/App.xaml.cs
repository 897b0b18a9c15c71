using System.Windows;

namespace ZenroRa
{
    /// <summary>
    /// Logique d'interaction pour App.xaml : démarre MainWindow
    /// </summary>
    public partial class App : Application
    {
    }
}
