using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Deletes only messages that are both selected and sent by the signed-in account; other
    /// selected ids stay selected and untouched.
    /// </summary>
    private async Task DeleteSelected()
    {
        // The sender filter compares against the current user's "id" at call time, so selections
        // made under another account never pass.
        int[] ids = store.Messages
            .Where(message => selectedMessages.Contains(message.Id) && message.Sender == Json.Number(store.User, "id"))
            .Select(message => message.Id)
            .ToArray();
        // Nothing eligible means no prompt at all, so an all-foreign selection is silently
        // ignored.
        if (ids.Length == 0)
            return;
        if (MessageBox.Show(this, $"{T("Delete selected")}: {ids.Length}?", "RalroTra",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        // Deletions run one at a time; if one fails, earlier ones stay deleted and their ids are
        // already removed from the selection, and the failing id and later ones stay selected.
        try
        {
            foreach (int id in ids)
            {
                await store.Delete(id);
                selectedMessages.Remove(id);
            }
        }
        finally
        {
            // Re-render even after a failure so the list reflects whatever deletions did succeed.
            RenderMessages();
        }
    }

    /// <summary>
    /// Builds a non-modal map window and captures the conversation and account at open time, so a
    /// send can be refused if either changed while the picker was open.
    /// </summary>
    private void OpenLocationPicker()
    {
        var map = new MapView();
        var layout = new DockPanel();
        var footer = new DockPanel { Margin = new Thickness(16) };
        var notice = Text("", 12, false);
        notice.Foreground = muted;
        // LoadFailed may be raised off the UI thread, hence the dispatcher hop before touching the
        // TextBlock.
        map.LoadFailed += message => Application.Current.Dispatcher.Invoke(
            () => notice.Text = message.Contains("No location is available") ? T("Location is unavailable") : message);
        int account = Json.Number(store.User, "id");
        int conversation = store.Selected;
        // Set only after a successful send, so the Closed handler can tell a send from a plain
        // close and not also save a draft.
        bool dismissed = false;
        Window? window = null;

        // Latitude is an sbyte holding whole degrees; any value outside -90..90 means nothing has
        // been chosen yet.
        async Task<bool> Send(sbyte latitude, int longitude)
        {
            if (latitude < -90 || latitude > 90)
                throw new InvalidOperationException(T("Choose a location first."));
            // Refuses to send if the user switched conversation, account or page since opening, so
            // the location never lands in a different chat.
            if (store.Selected != conversation || Json.Number(store.User, "id") != account || page != "Chats")
                throw new InvalidOperationException(T("The conversation changed. Reopen the picker before sending."));
            // A fresh client id per send attempt.
            bool sent = await store.Send(store => new Chat(store).SendLocation(
                conversation, Guid.NewGuid().ToString(), latitude, longitude));
            // Not sent when the conversation or account changed while sending.
            if (!sent)
                throw new InvalidOperationException(T("The conversation changed. Reopen the picker before sending."));
            dismissed = true;
            // window is assigned before Show, and Send is only reachable from its buttons, so it
            // is non-null here.
            window!.Close();
            RenderChats();
            return true;
        }

        var locate = Button("My location", async () =>
        {
            map.Busy(true);
            try
            {
                // Reuses the stored fix if it is under 60 seconds old (TickCount64 is
                // milliseconds); otherwise asks the platform, giving up after 8 seconds.
                if (Environment.TickCount64 - store.LocationTime > 60_000)
                {
                    using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    var fix = await PlatformLocation.Current(cancel.Token);
                    // Latitude is rounded to whole degrees and clamped into sbyte range, e.g. 41.6
                    // becomes 42 and 95.2 becomes 90.
                    store.Remember((sbyte)Math.Clamp(Math.Round(fix.Latitude), -90, 90), Geo.Coordinate(fix.Longitude));
                }
                // Relies on Remember having filled Location, or on an earlier fix when the cached
                // one is still fresh; a missing value throws and lands in the catch as a notice.
                var local = store.Location!.Value;
                map.Select(local.Latitude, local.Longitude);
            }
            catch (Exception error) { notice.Text = error.Message; }
            finally { map.Busy(false); }
        }, false);
        var send = Button("Send", async () =>
        {
            map.Busy(true);
            notice.Text = T("Sending");
            // The notice is cleared only on success; any exception, including the guard messages
            // from Send, is shown instead.
            try { await Send(map.Selection.Latitude, map.Selection.Longitude); notice.Text = ""; }
            catch (Exception error) { notice.Text = error.Message; }
            finally { map.Busy(false); }
        }, true);
        Dock(footer, locate, System.Windows.Controls.Dock.Left);
        Dock(footer, send, System.Windows.Controls.Dock.Right);
        footer.Children.Add(notice);
        Dock(layout, footer, System.Windows.Controls.Dock.Bottom);
        layout.Children.Add(map);
        window = new Window
        {
            Owner = this,
            Title = T("Location"),
            Width = 640,
            Height = 560,
            MinWidth = 520,
            MinHeight = 460,
            Content = layout,
            Background = background,
            Foreground = ink,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Closing without sending keeps a valid selection as a draft, reusing the existing draft's
        // client id when there is one.
        window.Closed += (_, _) =>
        {
            map.Dispose();
            // The draft save is blocked on synchronously inside the Closed handler, so the UI
            // thread waits for it.
            if (!dismissed && map.Selection.Latitude is >= -90 and <= 90 &&
                store.Send(store => new Chat(store).DraftLocation(
                    conversation, store.Draft?.ClientId ?? Guid.NewGuid().ToString(), map.Selection.Latitude,
                    map.Selection.Longitude)).GetAwaiter().GetResult())
                RenderChats();
        };
        window.Show();
    }

    private void ShowEmoji()
    {
        // Toggles on every call; the panel is built only once, and later calls just flip its
        // visibility.
        emojiOpen = !emojiOpen;
        if (emojiPanel is not null)
            emojiPanel.Visibility = emojiOpen ? Visibility.Visible : Visibility.Collapsed;
        // If a panel already exists, the toggle above is all that is needed.
        if (emojiPanel is not null)
            return;
        // Captured so clicks are ignored once the user changes conversation, account or page.
        int conversation = store.Selected;
        int account = Json.Number(store.User, "id");
        var tabs = new TabControl { Margin = new Thickness(12), Background = panel, Foreground = ink };
        var groups = new[]
        {
            (T("Faces"), "😀 😃 😄 😁 😆 😅 😂 🙂 🙃 😉 😊 😍 🥰 😘 😎 🤩 🥳 🤗 🤔 🤨 😐 😶 🙄 😏 😔 😟 😢 😭 😤 😡 🤯 😴 🤤 🤒 🤕 😷 🤠 🤓 🧐 😱 😨 🥺 😇 🤭 🤫 🫡 🫠"),
            (T("People"), "👋 🤚 🖐 ✋ 🖖 👌 🤏 ✌ 🤞 🤟 🤘 🤙 👈 👉 👆 👇 👍 👎 ✊ 👊 🤛 🤜 👏 🙌 👐 🤲 🤝 🙏 💪 🫶 🧑 👩 👨 👶 👧 👦 👩‍💻 👨‍💻 👩‍🚀 👨‍🚀"),
            (T("Nature"), "🐶 🐱 🐭 🐹 🐰 🦊 🐻 🐼 🐨 🐯 🦁 🐸 🐵 🐔 🐧 🐦 🦋 🐝 🐢 🐬 🐳 🌸 🌹 🌻 🌼 🌷 🌲 🌳 🌴 🌵 🍀 🌿 🌍 🌎 🌏 🌙 ⭐ 🌟 ☀️ 🌈 ❄️ 🔥 💧"),
            (T("Objects"), "❤️ 🧡 💛 💚 💙 💜 🖤 🤍 🤎 💔 💕 💞 💓 💖 💗 💘 💝 ✅ ❌ ❓ ❗ 💯 🎉 🎊 🎈 🎁 🎂 🍕 🍔 🍟 🍣 🍜 ☕ 🍵 🏠 🚗 🚀 ✈️ ⚽ 🏀 🎵 🎶 📷 📱 💻 📍 🏆 🇺🇿 🇰🇿 🇹🇷 🇷🇺 🇺🇸")
        };
        foreach (var (section, emoji) in groups)
        {
            var wrap = new WrapPanel();
            // Entries are space-separated; RemoveEmptyEntries guards against doubled spaces.
            // Multi-codepoint sequences such as ZWJ and flag pairs stay whole because the split is
            // on spaces only.
            foreach (string item in emoji.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var button = new Button
                {
                    Content = item,
                    FontFamily = new FontFamily("Segoe UI Emoji"),
                    FontSize = 26,
                    Width = 48,
                    Height = 46,
                    Background = panel,
                    BorderThickness = new Thickness(0),
                    FocusVisualStyle = null
                };
                button.Click += (_, _) =>
                {
                    if (store.Selected != conversation || Json.Number(store.User, "id") != account || page != "Chats")
                        return;
                    // Replaces any selected text, then puts the caret after the inserted emoji;
                    // item.Length counts UTF-16 units, which matches caret positions.
                    int position = composer.SelectionStart;
                    composer.SelectedText = item;
                    composer.CaretIndex = position + item.Length;
                    composer.Focus();
                };
                wrap.Children.Add(button);
            }
            tabs.Items.Add(new TabItem { Header = section, Content = Scroll(wrap) });
        }
        var all = new WrapPanel(); _ = FillEmojis(all); tabs.Items.Add(new TabItem { Header = T("All"), Content = Scroll(all) });
        Dialog("Emoji", tabs, 460, 360).Show();
    }

    private void StyleScrollbars()
    {
        // Replaces the default scrollbar template with a thin track and thumb; the page buttons
        // stay clickable but invisible.
        var style = (Style)System.Windows.Markup.XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
       xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ScrollBar">
    <Setter Property="Width" Value="10"/>
    <Setter Property="Background" Value="Transparent"/>
    <Setter Property="Foreground" Value="#888E9BAA"/>
    <Setter Property="Template">
        <Setter.Value>
            <ControlTemplate TargetType="ScrollBar">
                <Grid Background="{TemplateBinding Background}">
                    <Track x:Name="PART_Track" IsDirectionReversed="True"
                           Orientation="{TemplateBinding Orientation}">
                        <Track.DecreaseRepeatButton>
                            <RepeatButton x:Name="PageBefore" Command="ScrollBar.PageUpCommand" Focusable="False" Opacity="0">
                                <RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template>
                            </RepeatButton>
                        </Track.DecreaseRepeatButton>
                        <Track.Thumb>
                            <Thumb x:Name="ScrollThumb" MinHeight="24" MinWidth="6" Background="{TemplateBinding Foreground}">
                                <Thumb.Template>
                                    <ControlTemplate TargetType="Thumb">
                                        <Border Background="{TemplateBinding Background}" CornerRadius="4" Margin="2"/>
                                    </ControlTemplate>
                                </Thumb.Template>
                            </Thumb>
                        </Track.Thumb>
                        <Track.IncreaseRepeatButton>
                            <RepeatButton x:Name="PageAfter" Command="ScrollBar.PageDownCommand" Focusable="False" Opacity="0">
                                <RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template>
                            </RepeatButton>
                        </Track.IncreaseRepeatButton>
                    </Track>
                </Grid>
                <ControlTemplate.Triggers>
                    <Trigger Property="Orientation" Value="Horizontal">
                        <Setter TargetName="PART_Track" Property="IsDirectionReversed" Value="False"/>
                        <Setter TargetName="PageBefore" Property="Command" Value="ScrollBar.PageLeftCommand"/>
                        <Setter TargetName="PageAfter" Property="Command" Value="ScrollBar.PageRightCommand"/>
                        <Setter TargetName="ScrollThumb" Property="MinHeight" Value="6"/>
                        <Setter TargetName="ScrollThumb" Property="MinWidth" Value="24"/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
    <Style.Triggers>
        <Trigger Property="Orientation" Value="Horizontal">
            <Setter Property="Width" Value="Auto"/>
            <Setter Property="Height" Value="10"/>
        </Trigger>
        <Trigger Property="IsMouseOver" Value="True"><Setter Property="Foreground" Value="#FF718096"/></Trigger>
    </Style.Triggers>
</Style>
""");
        // Keying by type makes this the implicit style for every ScrollBar in the application, not
        // just this window.
        Application.Current.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = style;
    }
    private void ShowSettings()
    {
        // Below 700 px the page is single-pane: either the menu or the detail, chosen by
        // settingsDetail. An ActualWidth of 0 (not yet laid out) counts as wide.
        bool compact = ActualWidth > 0 && ActualWidth < 700;
        var grid = new Grid { Background = panel };
        bool showMenu = !compact || !settingsDetail;
        bool showDetail = !compact || settingsDetail;
        if (showMenu)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(270) });
        // The 1 px middle column holds the separator, and only exists in two-pane mode.
        if (!compact)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        if (showDetail)
            grid.ColumnDefinitions.Add(new ColumnDefinition());

        var menu = new DockPanel { Margin = new Thickness(24, 24, 16, 24) };
        var list = new StackPanel();
        // These names are both display keys for T() and the values matched by the switch below, so
        // renaming one needs both sides changed.
        foreach (string name in new[] { "My account", "Notifications", "Privacy & Security", "Connected devices", "Outgoing queue", "Appearance", "Language", "About RalroTra" })
        {
            var row = new DockPanel();
            row.Children.Add(new TextBlock { Text = T(name), FontSize = 15, Foreground = ink,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            var chevron = Glyph("chevron", muted, 12);
            DockPanel.SetDock(chevron, System.Windows.Controls.Dock.Right);
            row.Children.Add(chevron);
            var item = new Border
            {
                Child = row,
                Padding = new Thickness(12, 11, 12, 11),
                Margin = new Thickness(0, 2, 0, 2),
                CornerRadius = new CornerRadius(10),
                Cursor = Cursors.Hand,
                Background = settingsPage == name ? Tint() : Brushes.Transparent
            };
            item.MouseLeftButtonUp += (_, _) =>
            {
                settingsPage = name;
                settingsDetail = true;
                RebuildSettings();
            };
            list.Children.Add(item);
        }
        var signOut = new TextBlock
        {
            Text = T("Sign out"), Foreground = Brushes.Red, FontSize = 15,
            Margin = new Thickness(12, 16, 12, 11), Cursor = Cursors.Hand
        };
        // After logout the desktop state of the session is reset and this window shows the
        // sign-in page; a logout that fails shows its error in the status line.
        signOut.MouseLeftButtonUp += async (_, _) =>
        {
            if (MessageBox.Show(this, T("Sign out"), "RalroTra", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            await Run(async () =>
            {
                await store.Logout();
                ResetDesktop();
                attachmentImages.Clear(); page = "Chats";
                ShowLogin();
            });
        };
        Dock(menu, signOut, System.Windows.Controls.Dock.Bottom);
        menu.Children.Add(Scroll(list));
        if (showMenu)
            grid.Children.Add(menu);

        if (!compact)
        {
            var separator = new Border { Background = LineBrush() };
            Grid.SetColumn(separator, 1);
            grid.Children.Add(separator);
        }

        var detail = new StackPanel { Margin = new Thickness(compact ? 20 : 36), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Stretch };
        if (compact)
        {
            var back = BareButton(Glyph("back", ink, 16), () =>
            {
                settingsDetail = false;
                RebuildSettings();
                return Task.CompletedTask;
            });
            back.HorizontalAlignment = HorizontalAlignment.Left;
            detail.Children.Add(back);
        }
        switch (settingsPage)
        {
            case "About RalroTra":
                FillAboutRalroTra(detail);
                break;
            case "Outgoing queue":
            {
                // Note translates its key.
                detail.Children.Add(Note("Only local retry records are shown. Forgetting a confirmation does not delete the sent message. Clear its old draft before sending again."));
                detail.Children.Add(BareButton(new TextBlock { Text = T("Retry pending messages"), Foreground = accent }, async () =>
                {
                    try
                    {
                        int sent = await store.RetryPending();
                        MessageBox.Show(this, $"{T("Retry pending messages")}: {sent}");
                    }
                    catch (Exception error) { MessageBox.Show(this, error.Message); }
                    ShowSettings();
                }));
                detail.Children.Add(BareButton(new TextBlock { Text = T("Refresh"), Foreground = accent }, () =>
                {
                    ShowSettings();
                    return Task.CompletedTask;
                }));
                try
                {
                    var queue = store.OutgoingQueue();
                    if (queue.Count == 0)
                        detail.Children.Add(Note("The queue is empty."));
                    foreach (var entry in queue)
                    {
                        // MessageId <= 0 means not yet sent; a positive ErrorStatus then marks a
                        // failed attempt with its HTTP code.
                        detail.Children.Add(Note($"Chat #{entry.Conversation} · {(entry.MessageId <= 0 ? (entry.ErrorStatus > 0 ? $"Needs retry (HTTP {entry.ErrorStatus})" : "Pending") : $"Sent #{entry.MessageId}")} · {entry.ClientId}"));
                        if (entry.MessageId > 0)
                            detail.Children.Add(BareButton(new TextBlock { Text = T("Forget confirmation"), Foreground = accent }, () =>
                            {
                                // Only sent entries offer this, because it drops the local record
                                // rather than any message.
                                store.Acknowledge(entry.ClientId);
                                ShowSettings();
                                return Task.CompletedTask;
                            }));
                    }
                }
                catch (Exception error) { detail.Children.Add(Note(error.Message)); }
                break;
            }
            case "Notifications":
                detail.Children.Add(Note("Notifications are available while this app is running."));
                detail.Children.Add(Note("After quitting, incoming messages and calls may not be shown until you reopen the app."));
                detail.Children.Add(Check("Notification sound", preferences.NotificationSound, value => Change(() => preferences.NotificationSound = value)));
                detail.Children.Add(Check("Desktop notifications without message previews", preferences.DesktopNotifications, value => Change(() => preferences.DesktopNotifications = value)));
                detail.Children.Add(Check("Close to tray (keep receiving messages and calls)", preferences.CloseToTray, value => Change(() => preferences.CloseToTray = value)));
                break;
            case "Privacy & Security":
                detail.Children.Add(IconNote("key", "Device keys and the session stay on this computer."));
                detail.Children.Add(IconNote("lock", "Local message history is encrypted on this computer."));
                detail.Children.Add(Note("Older messages sent before this device was registered may require your original device."));
                var devices = BareButton(new TextBlock { Text = T("Connected devices"), Foreground = accent, FontSize = 15 }, () =>
                {
                    settingsPage = "Connected devices";
                    RebuildSettings();
                    return Task.CompletedTask;
                });
                devices.HorizontalAlignment = HorizontalAlignment.Left;
                devices.Margin = new Thickness(0, 12, 0, 0);
                detail.Children.Add(devices);
                break;
            case "Connected devices":
                detail.Children.Add(new TextBlock { Text = T("Loading…"), Foreground = muted });
                break;
            case "Appearance":
            {
                var segment = new Grid { Height = 32 };
                segment.ColumnDefinitions.Add(new ColumnDefinition());
                segment.ColumnDefinitions.Add(new ColumnDefinition());
                segment.ColumnDefinitions.Add(new ColumnDefinition());
                int segmentColumn = 0;
                foreach ((string value, string name) in new[] { ("system", "System"), ("light", "Light"), ("dark", "Dark") })
                {
                    bool selected = preferences.Appearance == value;
                    var item = new Border
                    {
                        Child = new TextBlock { Text = T(name), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = ink, FontSize = 13 },
                        Margin = new Thickness(2),
                        Background = selected ? Brushes.White : Brushes.Transparent,
                        CornerRadius = new CornerRadius(6)
                    };
                    var button = BareButton(item, () =>
                    {
                        preferences.Appearance = value;
                        preferences.Save();
                        ApplyAppearance();
                        RebuildSettings();
                        RenderCurrent();
                        return Task.CompletedTask;
                    });
                    Grid.SetColumn(button, segmentColumn++);
                    segment.Children.Add(button);
                }
                detail.Children.Add(new Border
                {
                    Child = segment,
                    CornerRadius = new CornerRadius(8),
                    BorderBrush = LineBrush(),
                    BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(Color.FromArgb(18, 120, 120, 128))
                });
                break;
            }
            case "Language":
                detail.Children.Add(LanguagePicker(RebuildSettings));
                detail.Children.Add(Note("Messages support Unicode in every language. Untranslated interface text falls back to English."));
                break;
            default:
            {
                string userName = Json.Name(store.User);
                Grid photo = new() { Width = 88, Height = 88, HorizontalAlignment = HorizontalAlignment.Left };
                photo.Children.Add(new Avatar(userName, Json.Text(store.User, "avatar_url"), accent, 88));
                var badge = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = accent,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                    Child = Glyph("camera", Brushes.White, 12)
                };
                photo.Children.Add(badge);
                var photoButton = BareButton(photo, async () =>
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.gif;*.webp" };
                    if (dialog.ShowDialog(this) != true)
                        return;
                    // Rejects files over 786,432 bytes (768 × 1024) before uploading.
                    if (new FileInfo(dialog.FileName).Length > 768 * 1024)
                    {
                        MessageBox.Show(this, T("Profile photos support images up to 768 KiB."), "RalroTra");
                        return;
                    }
                    try
                    {
                        var profile = await store.Upload("avatar", dialog.FileName);
                        // The returned profile is cached so the rebuilt page shows the new avatar.
                        await store.Cache.PutUser(profile);
                        Avatar.ClearCache(); ShowSettings();
                    }
                    catch (Exception error) { MessageBox.Show(this, error.Message); }
                });
                photoButton.HorizontalAlignment = HorizontalAlignment.Left;
                photoButton.Margin = new Thickness(0, 0, 0, 24);
                detail.Children.Add(photoButton);
                var name = Field(Json.Text(store.User, "display_name"), "Display name");
                var username = Field(Json.Text(store.User, "username"), "Username");
                var bio = Field(Json.Text(store.User, "bio"), "About");
                detail.Children.Add(Text(T("Display name"), 15, true));
                detail.Children.Add(Framed(Watermark(name, "Display name")));
                detail.Children.Add(Text(T("Username"), 15, true));
                detail.Children.Add(Framed(Watermark(username, "Username")));
                detail.Children.Add(Text(T("About"), 15, true));
                detail.Children.Add(Framed(Watermark(bio, "About")));
                var save = Primary("Save changes", async () =>
                {
                    try
                    {
                        await store.SaveProfile(name.Text, username.Text, bio.Text);
                        ShowSettings();
                    }
                    catch (Exception error) { MessageBox.Show(this, error.Message); }
                });
                save.HorizontalAlignment = HorizontalAlignment.Stretch;
                save.Margin = new Thickness(0, 8, 0, 0);
                detail.Children.Add(save);
                detail.Children.Add(AccountActions(userName, Json.Text(store.User, "avatar_url"), Json.Text(store.User, "username"), muted));
                break;
            }
        }
        var detailScroll = Scroll(detail);
        // Open photo viewers are refitted whenever the detail area resizes.
        detailScroll.SizeChanged += (_, _) => FitPhotoViewers();
        if (showDetail)
        {
            Grid.SetColumn(detailScroll, compact ? 0 : 2);
            grid.Children.Add(detailScroll);
        }
        // The devices list is filled only after the page is in place, replacing the "Loading…"
        // placeholder added in the switch.
        content.Content = grid;
        if (settingsPage == "Connected devices")
            FillDevices(detail);
    }
}
