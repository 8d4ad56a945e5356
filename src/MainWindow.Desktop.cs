/*
 * Builds the main window's secondary pages (contact search, call history, shared media,
 * conversation search) and its desktop plumbing: the tray icon, the draft autosave timer, polling
 * for incoming calls, theme refresh and a startup render check. Each page builds a new element
 * tree and assigns it to content.Content. The two search pages compare a local ticket counter
 * after every await so that a stale response cannot overwrite a newer one. Call polling,
 * ShowIncomingCall and ResetDesktop share incomingWindows and dismissedCalls, and polling opens a
 * dialog only when no dialog is open and no call is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the first usable title: a non-empty "title" on the selected conversation (shown
    /// through Json.Name), else the names of every member except the signed-in user joined by
    /// commas, else the conversation name, else the translated "Conversation". For example, with no
    /// title and members Ann (id 1) and Bo (id 2), user id 1 gets "Bo".
    /// </summary>
    private string ChatTitle()
    {
        JsonObject conversation = store.Conversations.FirstOrDefault(row => Json.Number(row, "id") == store.Selected);
        if (conversation is not null && Json.Text(conversation, "title").Length > 0)
            return Json.Name(conversation);
        string others = string.Join(", ", store.Members
            .Where(member => Json.Number(member, "id") != Json.Number(store.User, "id"))
            .Select(Json.Name));
        if (others.Length > 0) return others;
        string name = conversation is null ? T("Conversation") : Json.Name(conversation);
        return name.Length > 0 ? name : T("Conversation");
    }
    /// <summary>
    /// Keeps the first two-digit:two-digit run, so "at 09:41:07" becomes "09:41". A string with no
    /// such run comes back unchanged.
    /// </summary>
    private static string Clock(string value)
    {
        Match match = Regex.Match(value, @"\d{2}:\d{2}");
        return match.Success ? match.Value : value;
    }
    /// <summary>
    /// Removes the border, background and margin from Field's box so it blends into a host border
    /// such as the one SearchBar draws.
    /// </summary>
    private TextBox QuietField(string value, string hint)
    {
        TextBox field = Field(value, hint);
        field.BorderThickness = new(0);
        field.Background = Brushes.Transparent;
        field.Margin = new(0);
        field.Padding = new(0, 2, 8, 4);
        field.MinHeight = 32;
        field.VerticalContentAlignment = VerticalAlignment.Center;
        return field;
    }
    /// <summary>
    /// Returns the host together with the box so callers can change the host's margin and subscribe
    /// to the box's TextChanged. The host border takes the accent colour while the box has focus
    /// and goes back to the same faint brush when focus leaves.
    /// </summary>
    private (Border Host, TextBox Box) SearchBar(string hint)
    {
        Border host = new()
        {
            Height = 48,
            CornerRadius = new(12),
            Background = new SolidColorBrush(Color.FromArgb(14, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)),
            BorderThickness = new(1),
            Margin = new(0, 0, 0, 18)
        };
        DockPanel row = new() { Margin = new(14, 0, 10, 0) };
        Dock(row, Glyph("search", muted, 16), System.Windows.Controls.Dock.Left);
        TextBox box = QuietField("", hint);
        box.Margin = new(8, 0, 0, 0);
        box.GotFocus += (_, _) => host.BorderBrush = accent;
        box.LostFocus += (_, _) => host.BorderBrush = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0));
        box.VerticalAlignment = VerticalAlignment.Center;
        Button clear = BareButton(new TextBlock { Text = "×", Foreground = muted, FontSize = 16 }, () =>
        {
            box.Clear();
            return Task.CompletedTask;
        });
        clear.Visibility = Visibility.Collapsed;
        // The clear button shows only while there is text, and clearing the box raises
        // TextChanged, which hides it again.
        box.TextChanged += (_, _) => clear.Visibility = box.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Dock(row, clear, System.Windows.Controls.Dock.Right);
        // The box goes in through Watermark's Grid, which becomes the DockPanel's last child and
        // fills the space between the icon and the clear button.
        row.Children.Add(Watermark(box, hint));
        host.Child = row;
        return (host, box);
    }
    /// <summary>
    /// Stacks a hint text behind the box in one Grid cell. The ghost is added first so the box
    /// draws over it, and it is not hit-testable, so clicks reach the box.
    /// </summary>
    private Grid Watermark(TextBox box, string hint)
    {
        TextBlock ghost = new()
        {
            Text = T(hint),
            Foreground = muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(2, 0, 0, 0),
            IsHitTestVisible = false
        };
        // Copies the box's font so the hint lines up with typed text. The hint shows only when the
        // box is empty and has no keyboard focus, and this is checked at creation and on each text
        // change.
        void Refresh()
        {
            ghost.FontSize = box.FontSize;
            ghost.FontFamily = box.FontFamily;
            ghost.Visibility = box.Text.Length == 0 && !box.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
        }
        box.TextChanged += (_, _) => Refresh();
        Refresh();
        Grid replacement = new();
        replacement.Children.Add(ghost);
        replacement.Children.Add(box);
        return replacement;
    }
    private UIElement CenterNote(string key)
    {
        TextBlock note = Text(T(key), 15, false);
        note.Foreground = muted;
        note.HorizontalAlignment = HorizontalAlignment.Center;
        note.TextAlignment = TextAlignment.Center;
        note.Margin = new(24);
        return new Grid { Children = { note } };
    }
    /// <summary>
    /// The transparent background makes the whole padded row hit-testable, so a click anywhere on
    /// it raises the MouseLeftButtonUp handlers that callers attach; a null background would pass
    /// clicks through the gaps.
    /// </summary>
    private Border PersonRow(string name, string detail, string avatar)
    {
        DockPanel row = new();
        Dock(row, new Avatar(name, avatar, accent, 42) { Margin = new(0, 0, 14, 0) }, System.Windows.Controls.Dock.Left);
        StackPanel copy = new() { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(Text(name, 15, bold: true));
        TextBlock detailText = Text(detail, 13, false);
        detailText.Foreground = muted;
        copy.Children.Add(detailText);
        row.Children.Add(copy);
        return new Border { Child = row, Padding = new(8), Cursor = Cursors.Hand, Background = Brushes.Transparent };
    }
    private void ShowContacts()
    {
        DockPanel shell = new() { Background = panel, Margin = new(18) };
        var (searchHost, query) = SearchBar("Search by username");
        searchHost.Margin = new(0, 0, 0, 22);
        Dock(shell, searchHost, System.Windows.Controls.Dock.Top);
        StackPanel list = new();
        shell.Children.Add(Scroll(list));
        content.Content = shell;
        // Every keystroke sends its own request with no debounce; only the latest one's response
        // rebuilds the list, and a failure shows in the status line.
        int ticket = 0;
        query.TextChanged += async (_, _) => await Run(async () =>
        {
            // Each keystroke takes a new ticket number; after the await, only the request holding
            // the current number may fill the list.
            int mine = ++ticket;
            string term = query.Text.Trim();
            // The list is emptied before the request, so it stays blank while the lookup runs.
            list.Children.Clear();
            if (term.Length == 0)
            {
                list.Children.Add(CenterNote("Search by username to find people."));
                return;
            }
            var users = Json.Rows(
                await store.Api.Call("users", null, new() { ["q"] = term }), "users");
            if (mine != ticket) return;
            if (users.Count == 0)
            {
                list.Children.Add(CenterNote("No results found"));
                return;
            }
            foreach (JsonObject user in users)
            {
                Border row = PersonRow(Json.Name(user), Json.Text(user, "username"), Json.Text(user, "avatar_path"));
                row.MouseLeftButtonUp += async (_, _) => await Run(async () =>
                {
                    // OpenUser yields a conversation id; zero means nothing was opened, so the
                    // page stays as it is.
                    int id = await store.OpenUser(Json.Number(user, "id"));
                    if (id != 0)
                    {
                        await store.Load(id);
                        page = "Chats";
                        ShowChats();
                    }
                });
                list.Children.Add(row);
            }
        }, true);
        // The starting hint is added after the handler is wired, because the box starts empty and
        // raises no TextChanged.
        list.Children.Add(CenterNote("Search by username to find people."));
    }
    private async Task ShowCalls()
    {
        // Fetches the history once per visit; an empty "calls" list shows only a centred note.
        var rows = Json.Rows(await store.Api.Call("calls", null, new() { ["action"] = "history" }), "calls");
        if (rows.Count == 0)
        {
            content.Content = new Grid { Background = panel, Children = { CenterNote("No call history") } };
            return;
        }
        StackPanel list = new() { Margin = new(24) };
        foreach (JsonObject call in rows)
        {
            DockPanel row = new() { Margin = new(0, 10, 0, 10) };
            // Any kind other than "video" gets the phone icon.
            Dock(row, Glyph(Json.Text(call, "kind") == "video" ? "video" : "phone", accent, 20), System.Windows.Controls.Dock.Left);
            // Only the HH:MM part of created_at is shown, through Clock.
            TextBlock whenText = Text(Clock(Json.Text(call, "created_at")), 12, false);
            whenText.Foreground = muted;
            whenText.VerticalAlignment = VerticalAlignment.Center;
            Dock(row, whenText, System.Windows.Controls.Dock.Right);
            StackPanel copy = new() { Margin = new(18, 0, 12, 0) };
            copy.Children.Add(Text(Json.Text(call, "caller_name") + " → " + Json.Text(call, "callee_name"), 15, true));
            var statusText = Text(Json.Text(call, "status"), 13, false); statusText.Foreground = muted; copy.Children.Add(statusText);
            row.Children.Add(copy);
            list.Children.Add(row);
        }
        content.Content = new Grid { Background = panel, Children = { Scroll(list) } };
    }
    private async Task ShowMedia()
    {
        var files = Json.Rows(await store.Api.Call("my_media"), "files");
        // Cached attachments are matched to server files by id, and a match copies its key and
        // original name onto the server row before the row is classified.
        var cached = store.CachedAttachments();
        if (files.Count == 0)
        {
            content.Content = new Grid { Background = panel, Children = { CenterNote("No shared files yet.") } };
            return;
        }
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new(24) };
        foreach (JsonObject file in files)
        {
            JsonObject cachedFile = cached.FirstOrDefault(row => Json.Number(row, "id") == Json.Number(file, "id"));
            if (cachedFile is not null)
            {
                file["key"] = Json.Text(cachedFile, "key");
                file["original_name"] = Json.Name(cachedFile);
            }
            string lowerName = Json.Name(file).ToLowerInvariant();
            // A file counts as voice when its name contains that marker or its mime type starts
            // with "audio/". The image test also accepts an extension anywhere in the lowercased
            // name.
            bool voice = lowerName.Contains("uzvoice") || Json.Text(file, "mime_type").StartsWith("audio/", StringComparison.Ordinal);
            bool image = Json.Text(file, "mime_type").StartsWith("image/", StringComparison.Ordinal)
                || lowerName.Contains(".jpg") || lowerName.Contains(".png") || lowerName.Contains(".gif") || lowerName.Contains(".webp");
            Border tile = new() { Margin = new(3), CornerRadius = new(12), Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0)), Cursor = Cursors.Hand, ClipToBounds = true };
            // A thumbnail is loaded lazily only for images that have a key; every other file shows
            // a mic or photo glyph.
            if (image && Json.Text(file, "key").Length > 0) tile.Child = new InlineImage(() => LoadAttachmentImage(file), "", Json.Name(file));
            else tile.Child = Glyph(voice ? "mic" : "photo", voice ? accent : muted, 28);
            tile.MouseLeftButtonUp += async (_, _) =>
            {
                // Clicking a tile downloads the file, and any failure goes to the status line
                // instead of escaping the event handler.
                try { await store.DownloadAttachment(file); SetStatus(T("Downloaded")); }
                catch (Exception error) { SetStatus(T(error.Message)); }
            };
            grid.Children.Add(tile);
        }
        // Columns follow the width at roughly 132 pixels each, clamped to 3 through 12. A
        // 700-pixel grid gives ceil(5.3) = 6 columns; before the first resize the grid uses the
        // initial 4.
        grid.SizeChanged += (_, _) => grid.Columns = Math.Clamp((int)Math.Ceiling(grid.ActualWidth / 132), 3, 12);
        content.Content = new Grid { Background = panel, Children = { Scroll(grid) } };
    }
    private void ShowSearch()
    {
        DockPanel shell = new() { Background = panel, Margin = new(24) };
        var (searchHost, query) = SearchBar("Search conversations");
        Dock(shell, searchHost, System.Windows.Controls.Dock.Top);
        StackPanel results = new();
        shell.Children.Add(Scroll(results));
        content.Content = shell;
        results.Children.Add(CenterNote("Search conversations and messages."));
        // Debounces typing. Each keystroke takes a ticket, waits 250 ms and gives up if a newer
        // keystroke arrived meanwhile; typing "a" then "b" quickly leaves only the "b" handler
        // searching.
        int ticket = 0;
        query.TextChanged += async (_, _) =>
        {
            int mine = ++ticket;
            await Task.Delay(250);
            if (mine != ticket) return;
            results.Children.Clear();
            results.Children.Add(CenterNote("Searching…"));
            try
            {
                // A search that finishes after a newer one has started leaves the results alone.
                var found = await store.Search(query.Text.Trim());
                if (mine != ticket) return;
                results.Children.Clear();
                // An empty result for an empty query shows the starting hint instead of "No
                // results found".
                if (found.Count == 0) { results.Children.Add(CenterNote(query.Text.Trim().Length == 0 ? "Search conversations and messages." : "No results found")); return; }
                foreach (JsonObject item in found)
                {
                    Border row = PersonRow(Json.Name(item) + " · " + Json.Text(item, "sender_name"), Json.Text(item, "message_text"), Json.Text(item, "avatar_path"));
                    // The item's id is loaded as a conversation before switching to the Chats
                    // page.
                    row.MouseLeftButtonUp += async (_, _) => await Run(async () => { await store.Load(Json.Number(item, "id")); page = "Chats"; ShowChats(); });
                    results.Children.Add(row);
                }
            }
            catch (Exception error) { results.Children.Clear(); results.Children.Add(CenterNote(error.Message)); }
        };
    }
    private void SetupDesktop()
    {
        // If the tray icon cannot be created the failure is only logged and tray stays null, which
        // is why later calls use tray?.
        try
        {
            // The exit callback sets exitRequested only for the duration of Close, so a later
            // close goes back to the normal path.
            tray = new(RestoreWindow, () => { RestoreWindow(); exitRequested = true; Close(); exitRequested = false; }, T);
        }
        catch (Exception error)
        {
            StartupLog.Write("tray-unavailable", error);
        }
        // The draft timer is one-shot: each tick stops it before saving. Only file, permission and
        // cryptography errors are caught and shown; any other exception propagates.
        draftTimer.Tick += (_, _) =>
        {
            draftTimer.Stop();
            try { SaveDraft(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { SetStatus(error.Message); }
        };
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemPreferenceChanged;
        callTimer.Tick += async (_, _) =>
        {
            // callPolling blocks overlapping polls, since the timer keeps ticking while a poll is
            // still awaiting.
            if (closing || callPolling || store.User is null) return;
            callPolling = true;
            // The token is captured so that an error from a session that has since signed out or
            // changed is ignored.
            string token = store.Api.Token;
            try { await PollIncomingCalls(); }
            catch (Exception error)
            {
                if (store.Api.Token != token || closing) return;
                // Any counted failure slows polling to 30 seconds; the next successful poll sets
                // the interval back to about 10 seconds.
                callTimer.Interval = TimeSpan.FromSeconds(30);
                // A 401 goes through Run as a failed task instead of a status message.
                if (error is ApiException { Status: 401 }) await Run(() => Task.FromException(error), true);
                else if (!busy) SetStatus(T(error.Message));
            }
            finally { callPolling = false; }
        };
        callTimer.Start();
        Closed += (_, _) =>
        {
            // SystemEvents is static and keeps a reference to this handler, so it is detached when
            // the window closes.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= SystemPreferenceChanged;
            draftTimer.Stop();
            callTimer.Stop();
            tray?.Dispose();
        };
        System.Windows.Application.Current.SessionEnding += (_, _) => exitRequested = true;
    }
    /// <summary>
    /// Three seconds after start, renders the window at 96 DPI to startup-check.png in the log
    /// folder and logs its pixel size. For example, an ActualWidth of 1280.4 gives 1281 pixels. The
    /// window is closed whether or not the render succeeded.
    /// </summary>
    private void StartRenderingCheck()
    {
        DispatcherTimer checkTimer = new() { Interval = TimeSpan.FromSeconds(3) };
        checkTimer.Tick += (_, _) =>
        {
            checkTimer.Stop();
            try
            {
                UpdateLayout();
                RenderTargetBitmap bitmap = new((int)Math.Ceiling(ActualWidth), (int)Math.Ceiling(ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(this);
                PngBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                Directory.CreateDirectory(StartupLog.DirectoryPath);
                using FileStream file = File.Create(Path.Combine(StartupLog.DirectoryPath, "startup-check.png"));
                encoder.Save(file);
                // RenderCapability.Tier keeps the rendering tier in its high word, hence the shift
                // by 16.
                StartupLog.Write($"render-check-saved width={bitmap.PixelWidth} height={bitmap.PixelHeight} tier={RenderCapability.Tier >> 16}");
            }
            catch (Exception error)
            {
                StartupLog.Write("render-check-failed", error);
            }
            finally { exitRequested = true; Close(); }
        };
        checkTimer.Start();
    }

    private void SystemPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs args)
    {
        // SystemEvents can raise on another thread, so the work is posted to the window's
        // dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            if (closing || busy || preferences.Appearance != "system") return;
            // Only the "system" appearance follows OS changes. The draft is saved first because
            // the current page is rebuilt from scratch after the theme changes.
            SaveDraft();
            ApplyTheme();
            if (store.User is null) return;
            if (page == "Chats") ShowChats();
            else if (page == "Settings") ShowSettings();
        });
    }

    internal void RestoreWindow()
    {
        if (closing) return;
        Show();
        // Brings the window back from the tray or from minimized; it does nothing once closing has
        // started.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
    private void ResetDesktop()
    {
        draftTimer.Stop(); activity.Reset();
        // The windows are copied before closing because each Closed handler removes its entry from
        // incomingWindows during the loop.
        foreach (Window window in incomingWindows.Values.ToArray()) window.Close();
        incomingWindows.Clear(); dismissedCalls.Clear();
    }
    private async Task PollIncomingCalls()
    {
        string token = store.Api.Token;
        JsonObject response = await store.Api.Call("calls", null, new() { ["action"] = "incoming" });
        if (closing || token != store.Api.Token || store.User is null) return;
        // A successful poll schedules the next one 9 to 11 seconds later, so the interval varies
        // between polls.
        callTimer.Interval = TimeSpan.FromSeconds(9 + Random.Shared.NextDouble() * 2);
        var rows = Json.Rows(response, "calls").Select(IncomingCall.Parse).OfType<IncomingCall>().ToList();
        var active = rows.Select(call => call.Id).ToHashSet();
        // Dialogs for calls that the server no longer reports are closed, using a copied snapshot
        // for the same reason as in ResetDesktop.
        foreach (var pair in incomingWindows.ToArray()) if (!active.Contains(pair.Key)) pair.Value.Close();
        // dismissedCalls is pruned to the ids still active, so it only holds dismissed calls the
        // server is still reporting.
        dismissedCalls.IntersectWith(active);
        // At most one dialog is opened per poll: the first call not yet dismissed, and only when
        // no dialog is open and no call is running.
        foreach (IncomingCall incoming in rows)
            if (!dismissedCalls.Contains(incoming.Id) && incomingWindows.Count <= 0 && calls.Count <= 0)
            {
                ShowIncomingCall(incoming);
                break;
            }
    }
    private void ShowIncomingCall(IncomingCall incoming)
    {
        StackPanel content = new() { Margin = new(24) };
        content.Children.Add(Text(T("Incoming call"), 24, bold: true));
        content.Children.Add(Text(incoming.Name.Length == 0 ? T("Unknown caller") : incoming.Name, 20, false));
        content.Children.Add(Text(T(incoming.Kind == "video" ? "Video call" : "Voice call"), 14, false));
        Window window = Dialog("Incoming call", content, 420, 320);
        // The user id is captured so that buttons pressed after a different user signs in do
        // nothing. A dialog already removed from incomingWindows is also ignored.
        int account = Json.Number(store.User, "id");
        content.Children.Add(Button("Accept call", async () =>
        {
            if (account != Json.Number(store.User, "id") || !incomingWindows.ContainsKey(incoming.Id)) return;
            // Accepting while another call is running fails with a message and leaves this dialog
            // open.
            if (calls.Count > 0) throw new IOException(T("Finish the current call first"));
            // The room leaves calls when its window closes, which lets polling offer new calls
            // again.
            CallWindow room = new(this, incoming.Name); calls.Add(room); room.Closed += (_, _) => calls.Remove(room);
            await room.Start(store.Api.Token, 0, incoming.Kind, preferences, incoming.Name, incoming.Id, isDark);
            dismissedCalls.Add(incoming.Id);
            window.Close();
        }, true));
        content.Children.Add(Button("Decline call", async () =>
        {
            if (account != Json.Number(store.User, "id") || !incomingWindows.ContainsKey(incoming.Id)) return;
            await store.Api.Call("calls", new() { ["action"] = "decline", ["call_id"] = incoming.Id });
            dismissedCalls.Add(incoming.Id);
            window.Close();
        }, false));
        // Closing the dialog by any route (accept, decline, the close button or polling) marks the
        // call dismissed, so the next poll does not reopen it.
        window.Closed += (_, _) =>
        {
            incomingWindows.Remove(incoming.Id);
            dismissedCalls.Add(incoming.Id);
        };
        // The dialog is registered before it is shown, so the Accept and Decline checks and the
        // polling count see it at once.
        incomingWindows[incoming.Id] = window;
        RestoreWindow();
        window.Show();
        if (preferences.NotificationSound) System.Media.SystemSounds.Exclamation.Play();
        if (preferences.DesktopNotifications) tray?.Notify(T("Incoming call"), T("Open ObroZo"));
    }
    /// <summary>
    /// The mime check ignores case, and so does the extension check after lowercasing, so
    /// "Photo.JPG" counts as an image.
    /// </summary>
    private static bool IsImage(JsonObject file)
    {
        return Json.Text(file, "mime_type").StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
            new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" }.Contains(Path.GetExtension(Json.Name(file)).ToLowerInvariant());
    }
    /// <summary>
    /// Returns the message text when there is any; otherwise returns the attachment names, one per
    /// line.
    /// </summary>
    private static string CopyableText(ChatMessage message)
    {
        return message.Text.Length > 0 ? message.Text
            : string.Join(Environment.NewLine, message.Attachments.Select(file => Json.Name(file)));
    }
}
