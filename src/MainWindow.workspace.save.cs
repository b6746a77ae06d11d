/*
 * Loads, saves and renders the saved-device library on the main window. LoadLibrary reads the
 * stored library and checks its size and each record. On any failure it starts with an empty
 * library and sets libraryReadFailed, which turns every later SaveLibrary call into a no-op. Each
 * change (favorite toggle, removal, view switch) updates library, calls SaveLibrary, then calls
 * RenderLibrary, which rebuilds the favorites and recents sections from scratch. Each section is
 * grouped by device group, and each group is drawn as the RenderDeviceTable table, as cards, or as
 * list rows, depending on workspaceLayout and library.Cards.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RemoteDesk.App;

public partial class MainWindow
{
    void LoadLibrary()
    {
        try
        {
            library = LocalSecurity.Load<DeviceLibrary>("device-library") ?? new DeviceLibrary();
            // More than 200 devices is treated as unreadable data, the same as a parse failure.
            if (library.Devices.Count > 200) throw new FormatException();
            foreach (var item in library.Devices)
            {
                // The return values are not used. Any exception from these calls, like the length
                // checks below, discards the whole library rather than just one record.
                DeviceApi.NormalizeNumber(item.Number);
                DeviceLibrary.ServerKey(item.Server);
                if (item.Name.Length > 60 || item.Group.Length > 60) throw new FormatException();
            }
        }
        catch
        {
            // Starts with an empty library and sets the flag, so SaveLibrary never replaces the
            // stored data with this empty library during the session.
            library = new DeviceLibrary();
            libraryReadFailed = true;
            LibraryNote.Text = "Cihaz kayıtları okunamadı. Mevcut kayıtların üzerine yazılmayacak.";
        }
        RenderLibrary();
    }

    void SaveLibrary()
    {
        if (libraryReadFailed) return;
        // A failed save only updates the note. The in-memory library keeps the edits.
        try { LocalSecurity.Save("device-library", library); }
        catch { LibraryNote.Text = "Cihaz listesi kaydedilemedi; bu değişiklikler uygulama kapanınca kaybolabilir."; }
    }

    /// <summary>
    /// The handler can run before both host controls exist, so rendering waits until they do.
    /// </summary>
    void LibrarySearch_Changed(object sender, TextChangedEventArgs e) { if (FavoritesHost is not null && RecentsHost is not null) RenderLibrary(); }
    /// <summary>
    /// A Tag of "cards" selects the card view. Any other Tag, or a sender that is not a Button,
    /// selects the list view.
    /// </summary>
    void LibraryView_Click(object sender, RoutedEventArgs e) { library.Cards = (sender as Button)?.Tag?.ToString() == "cards"; SaveLibrary(); RenderLibrary(); }

    void RenderLibrary()
    {
        if (FavoritesHost is null) return;
        CardsViewButton.SetResourceReference(BackgroundProperty, library.Cards ? "Accent" : "Soft");
        CardsViewButton.SetResourceReference(ForegroundProperty, library.Cards ? "OnAccent" : "Ink");
        ListViewButton.SetResourceReference(BackgroundProperty, library.Cards ? "Soft" : "Accent");
        ListViewButton.SetResourceReference(ForegroundProperty, library.Cards ? "Ink" : "OnAccent");
        // Emptied before both sections are rebuilt, since the rebuild calls CreateStatusLabel
        // again for every device it shows.
        statusLabels.Clear();
        RenderSection(FavoritesHost, true);
        RenderSection(RecentsHost, false);
    }

    Button LibraryButton(string label, Action click)
    {
        Button button = new() { Content = label, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 6, 6, 0), Style = (Style)FindResource("Secondary") };
        button.Click += (_, _) => click();
        return button;
    }

    void RenderSection(ContentControl host, bool favorites)
    {
        // Find gets the favorites flag and the search text. On an empty result one of three hints
        // is shown, and the search hint wins whenever any text is typed.
        SavedDevice[] items = library.Find(favorites, LibrarySearch.Text).ToArray();
        if (items.Length == 0)
        {
            host.Content = new TextBlock
            {
                Text = LibrarySearch.Text.Length > 0 ? "Aramanıza uygun cihaz yok." : favorites ? "Sık kullandığınız bilgisayarları adı ve numarasıyla ekleyin." : "İlk başarılı bağlantınız burada görünecek.",
                Margin = new Thickness(0, 8, 0, 18)
            };
            return;
        }
        StackPanel groups = new();
        // Groups are sorted by name, ignoring case in the current culture. The empty group name
        // sorts first and gets the ungrouped title.
        foreach (var group in items.GroupBy(static d => d.Group).OrderBy(static g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            groups.Children.Add(new TextBlock
            {
                Text = group.Key.Length == 0 ? "Gruplanmamış" : group.Key,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 10)
            });
            ContentControl groupCards = new();
            RenderGroup(groupCards, group.ToArray());
            groups.Children.Add(groupCards);
        }
        host.Content = groups;
    }

    void RenderGroup(ContentControl host, SavedDevice[] items)
    {
        // The list layout always uses the table and ignores library.Cards. Compact always uses
        // cards, and any other layout follows the saved card or list choice.
        if (workspaceLayout == "list") { RenderDeviceTable(host, items); return; }
        bool cards = workspaceLayout == "compact" || library.Cards;
        Panel panel = cards ? new WrapPanel() : new StackPanel();
        foreach (var device in items)
        {
            StackPanel content = new();
            content.Children.Add(new TextBlock { Text = device.Name, FontSize = 16, FontWeight = FontWeights.SemiBold });
            content.Children.Add(new TextBlock { Text = $"{device.Number[..3]} {device.Number.Substring(3, 3)} {device.Number[6..]}", FontSize = 17, Margin = new Thickness(0, 6, 0, 0) });
            content.Children.Add(new TextBlock { Text = device.LastConnected is { } last ? $"Son bağlantı: {last.ToLocalTime():dd.MM.yyyy HH:mm}" : "Henüz bağlantı yapılmadı", FontSize = 11, Margin = new Thickness(0, 6, 0, 0) });
            content.Children.Add(CreateStatusLabel(device));
            WrapPanel actions = new();
            actions.Children.Add(LibraryButton("Bağlan", () =>
            {
                // Refuses to connect when the relay box and the record's server reduce to
                // different keys, and shows the record's server in the note instead.
                if (DeviceLibrary.ServerKey(RelayUrlText.Text) != DeviceLibrary.ServerKey(device.Server)) { LibraryNote.Text = "Bu kayıt başka bir sunucuya ait. Sunucu: " + device.Server; return; }
                // Clears the password box and fills in the number, then reuses the normal connect
                // handler, so a saved device connects through the same path as a typed number.
                RemotePasswordBox.Clear();
                RemoteCodeText.Text = device.Number;
                Connect_Click(this, new RoutedEventArgs());
            }));
            actions.Children.Add(LibraryButton(device.Favorite ? "★" : "☆", () =>
            {
                // Put receives the inverted favorite flag. The re-render then rebuilds both
                // sections from Find using the new flag.
                library.Put(device.Server, device.Number, device.Name, !device.Favorite); SaveLibrary(); RenderLibrary();
            }));
            actions.Children.Add(LibraryButton("Düzenle", () => EditSavedDevice(device)));
            actions.Children.Add(LibraryButton("Kaldır", () =>
            {
                if (MessageBox.Show(this, device.Name + " kaydı favorilerden ve son oturumlardan kaldırılsın mı?", "Cihazı kaldır", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Removes this exact object from Devices, then saves and re-renders. Answering No
                // leaves everything untouched.
                library.Devices.Remove(device); SaveLibrary(); RenderLibrary();
            }));
            UIElement card = content;
            if (cards)
            {
                // Relies on the order in which the four buttons were added above. The panel is
                // then emptied so the buttons can be re-parented, because a WPF element can have
                // only one parent.
                Button connect = (Button)actions.Children[0];
                Button favorite = (Button)actions.Children[1];
                Button edit = (Button)actions.Children[2];
                Button remove = (Button)actions.Children[3];
                actions.Children.Clear();
                favorite.Background = Brushes.Transparent;
                favorite.SetResourceReference(ForegroundProperty, "Accent");
                favorite.FontSize = 21;
                favorite.Padding = new Thickness(7, 3, 7, 3);
                favorite.Margin = new Thickness(0);
                favorite.ToolTip = device.Favorite ? "Favorilerden çıkar" : "Favorilere ekle";
                Button more = LibraryButton("⋮", () => { }); more.Background = Brushes.Transparent; more.FontSize = 22; more.Padding = new Thickness(8, 0, 8, 0); more.Margin = new Thickness(0); more.ToolTip = "Cihaz seçenekleri";
                more.Click += (_, _) =>
                {
                    // A new menu is built on each click. Copying the window's resources lets the
                    // AppMenuItem style and the brushes resolve inside the popup, which sits
                    // outside the window's element tree.
                    ContextMenu menu = new() { PlacementTarget = more };
                    menu.Resources = Resources;
                    menu.Background = (Brush)FindResource("Surface");
                    menu.Foreground = (Brush)FindResource("Ink");
                    foreach (Button original in new[] { edit, remove })
                    {
                        MenuItem menuItem = new() { Header = original.Content, Style = (Style)FindResource("AppMenuItem"), Padding = new Thickness(14, 9, 14, 9) };
                        // Raising Click on the detached edit or remove button runs the handler
                        // LibraryButton attached to it, so the menu reuses the same actions.
                        menuItem.Click += (_, _) => original.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        menu.Items.Add(menuItem);
                    }
                    more.ContextMenu = menu;
                    menu.IsOpen = true;
                };
                StackPanel top = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
                top.Children.Add(favorite); top.Children.Add(more);
                // The top buttons dock right and the icon docks left. Content is added last, so it
                // fills the remaining space.
                DockPanel body = new(); DockPanel.SetDock(top, Dock.Right); body.Children.Add(top);
                Border icon = new() { Width = 54, Height = 54, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 0), Child = new TextBlock { Text = "\uE7F4", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                icon.SetResourceReference(Border.BackgroundProperty, "Soft");
                DockPanel.SetDock(icon, Dock.Left); body.Children.Add(icon);
                body.Children.Add(content);
                StackPanel cardPanel = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
                cardPanel.Children.Add(body);
                connect.HorizontalAlignment = HorizontalAlignment.Stretch;
                connect.Margin = new Thickness(0, 16, 0, 0);
                connect.Content = "Bağlan  →";
                cardPanel.Children.Add(connect);
                card = cardPanel;
            }
            else
            {
                DockPanel listRow = new();
                // Capping the actions at 300 wide lets them wrap onto more lines instead of
                // crowding out the name and number.
                actions.MaxWidth = 300;
                DockPanel.SetDock(actions, Dock.Right);
                listRow.Children.Add(actions);
                listRow.Children.Add(content);
                card = listRow;
            }
            Border border = new() { Child = card, Style = (Style)FindResource("Card"), Padding = new Thickness(16), Margin = new Thickness(0, 0, 12, 12) };
            // Cards get a fixed width of 345 so the WrapPanel lines them up evenly. List rows
            // stretch to the host's width.
            if (cards) border.Width = 345;
            panel.Children.Add(border);
        }
        host.Content = panel;
    }
    void AddFavorite_Click(object sender, RoutedEventArgs e) => EditSavedDevice(null);
}
