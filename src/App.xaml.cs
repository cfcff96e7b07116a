/*
 * The launcher's application entry: App.xaml opens MainWindow through StartupUri, and nothing
 * else runs at start.
 */
using System.Windows;

namespace DorsaTia
{
    public partial class App : Application
    {
    }
}
