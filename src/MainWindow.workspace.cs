/*
 * Builds two pieces of the main window's workspace UI in code: a modal picker for the three
 * workspace layouts, and the table used when the layout is "list". The picker makes one button per
 * layout id and puts a check mark on the button for the current workspaceLayout. Clicking a button
 * passes its id to SelectWorkspaceLayout and then closes the dialog. RenderDeviceTable is called
 * by RenderGroup for one group of devices. It replaces the host's content with a header row plus
 * one card-styled row per device, and every row shares the same five column widths.
 */
using System.Windows;
using System.Windows.Controls;

namespace RemoteDesk.App;

public partial class MainWindow
{
    void ShowWorkspaceLayouts()
    {
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Görünüm · Yerleşim", FontSize = 24, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "İstediğiniz zaman değiştirebilirsiniz. Tema tercihiniz ve cihaz kayıtlarınız korunur.", Margin = new Thickness(0, 10, 0, 16) });
        if (layoutReadFailed) panel.Children.Add(new TextBlock { Text = "Kayıtlı görünüm okunamadı. Yeni seçim yaptığınızda yeniden kaydedilecek." });
        // Declared before the loop and assigned after it. The click lambdas capture the variable
        // itself, and clicks can only happen once ShowDialog is running, so by then they see the
        // created window.
        Window? dialog = null;
        foreach ((string id, string title, string detail) in new[]
        {
            ("classic", "Klasik", "Önceki görünüm. Büyük bağlantı kartları ve kart/liste seçimi."),
            ("list", "Cihaz listesi", "2. tasarım. Cihazları numara, durum ve son bağlantı sütunlarıyla görün."),
            ("compact", "Kompakt panel", "3. tasarım. Solda bu bilgisayar, sağda bağlantı ve cihazlar. Varsayılan.")
        })
        {
            StackPanel item = new();
            item.Children.Add(new TextBlock { Text = (workspaceLayout == id ? "✓  " : "") + title, FontSize = 17, FontWeight = FontWeights.SemiBold });
            item.Children.Add(new TextBlock { Text = detail, Margin = new Thickness(0, 5, 0, 0) });
            Button button = new() { Content = item, Style = (Style)FindResource("Secondary"), HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
            button.Click += (_, _) => { SelectWorkspaceLayout(id, true); dialog?.Close(); };
            panel.Children.Add(button);
        }
        dialog = CreateInfoWindow("Görünüm", new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 600, 440);
        dialog.ShowDialog();
    }

    void RenderDeviceTable(ContentControl host, SavedDevice[] items)
    {
        // Each call builds a fresh grid with the same five columns, which keeps the header and
        // every device row aligned: a flexible name column at 1.2 star, then fixed widths of 115,
        // 100, 125 and 105.
        Grid Row()
        {
            Grid grid = new() { Margin = new Thickness(0, 0, 0, 8) };
            foreach (GridLength width in new[] { new GridLength(1.2, GridUnitType.Star), new GridLength(115), new GridLength(100), new GridLength(125), new GridLength(105) })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            return grid;
        }
        void Cell(Grid row, UIElement item, int column)
        {
            Grid.SetColumn(item, column);
            row.Children.Add(item);
        }
        StackPanel list = new();
        Grid header = Row();
        // Column index for the header cells. The fifth title is empty because the actions column
        // has no heading.
        int i = 0;
        foreach (string title in new[] { "Cihaz", "Numara", "Durum", "Son bağlantı", "" })
            Cell(header, new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8) }, i++);
        list.Children.Add(header);
        foreach (SavedDevice device in items)
        {
            Grid row = Row();
            Cell(row, new TextBlock { Text = (device.Favorite ? "★  " : "") + device.Name, Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center }, 0);
            // Splits the number into three blocks, so 123456789 becomes 123 456 789. The slicing
            // needs at least six characters.
            Cell(row, new TextBlock { Text = $"{device.Number[..3]} {device.Number.Substring(3, 3)} {device.Number[6..]}", Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center }, 1);
            Cell(row, CreateStatusLabel(device), 2);
            // The stored time is converted to local time and shown with a two-digit year. A null
            // value shows the not-yet-connected text instead.
            Cell(row, new TextBlock { Text = device.LastConnected?.ToLocalTime().ToString("dd.MM.yy HH:mm") ?? "Henüz bağlanılmadı", Margin = new Thickness(8), FontSize = 11, VerticalAlignment = VerticalAlignment.Center }, 3);
            StackPanel actions = new() { Orientation = Orientation.Horizontal };
            actions.Children.Add(LibraryButton("Bağlan", () => ConnectDevice(device)));
            // Its own action is a no-op. The real handler is attached below because it needs the
            // button itself as the anchor passed to OpenTableMenu.
            Button more = LibraryButton("⋮", () => { });
            more.Padding = new Thickness(5);
            more.ToolTip = "Cihaz seçenekleri";
            more.Click += (_, _) => OpenTableMenu(more, device);
            actions.Children.Add(more);
            Cell(row, actions, 4);
            Border border = new() { Style = (Style)FindResource("Card"), Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 8), Child = row };
            list.Children.Add(border);
        }
        // Each group's table sits inside the StackPanel built by RenderSection, so only horizontal
        // scrolling is enabled here. The 650 minimum width makes the table scroll sideways rather
        // than squeeze the fixed columns.
        host.Content = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        list.MinWidth = 650;
    }
}
