using System.Windows;

namespace RemoteDesk.App;

public partial class MainWindow : Window
{
}
