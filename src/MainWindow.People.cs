/*
 * Builds input helpers: an emoji picker that types into the composer, a placeholder hint for text
 * boxes, and a user and group directory search. The emoji grid shows text symbols at once and
 * swaps in pictures later, in background dispatcher jobs. The directory search rebuilds the rows
 * under its query box on each edit and drops results from searches that a newer edit has
 * overtaken.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow
{
    async Task FillEmojis(WrapPanel grid)
    {
        // pageGeneration lets picture jobs queued by an earlier fill of the grid see that they are
        // stale and do nothing.
        var pageGeneration = 0;
        void ShowEmojis(string[] values)
        {
            var generation = ++pageGeneration;
            grid.Children.Clear();
            foreach (var symbol in values)
            {
                // code is the first scalar value in upper-case hex, the key given to EmojiPicture.
                // For example, 👍 gives 1F44D, and U+2600 followed by U+FE0F gives just 2600.
                var code = symbol.EnumerateRunes().FirstOrDefault().Value.ToString("X");
                var slot = new Border { Width = 40, Height = 40, BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = new TextBlock { Text = symbol, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                slot.MouseLeftButtonUp += (_, args) => { args.Handled = true;
                    // The symbol replaces any selected text and the caret moves just past it. An
                    // InvalidOperationException from the composer is ignored.
                    try { var at = composer.SelectionStart; composer.SelectedText = symbol; composer.CaretIndex = at + symbol.Length; composer.Focus(); }
                    catch (InvalidOperationException) { } };
                grid.Children.Add(slot);
                // Pictures load at Background priority, after input and layout work, so the grid
                // first appears with text glyphs. A failed load or a null picture leaves the text
                // glyph in place.
                _ = Dispatcher.BeginInvoke(() => {
                    if (generation != pageGeneration) return;
                    try { if (EmojiPicture(code) is { } glyph)
                        slot.Child = new Image { Source = glyph, Width = 28, Height = 28, Stretch = Stretch.Uniform }; }
                    catch (Exception error) when (error is IOException or NotSupportedException or InvalidOperationException or ArgumentException) { }
                }, DispatcherPriority.Background);
            }
        }
        ShowEmojis(new[] {
        "👍","👎","👌","✌️","🤞","🫡","👏","🙌","🤝","🙏","✊","👊","🤛","🤜",
        "🫶","🤲","🤌","🤔","🫰","🤷","🤦","🙈","🙉","🙊","❤️","🩷","🧡","💛",
        "💚","🩵","💙","💜","🖤","🤍","🤎","💔","💕","💞","💓","💗","💖","💘",
        "💝","💟","💌","💋","💯","✨","🎉","🎊","🔥","🎵","👀","💀","🤝","🤞"}
            .Concat(Emoji((0x1F600, 0x1F64F), (0x1F910, 0x1F9FF), (0x2600, 0x26FF), (0x2190, 0x24FF),
                (0x1F000, 0x1FAFF), (0x1F000, 0x1F64F), (0x1F910, 0x1F9FF), (0x2600, 0x2BFF)))
            .Distinct().ToArray());
    }

    void PlaceholderText(TextBox box, string label)
    {
        // The hint takes no hit tests, so clicks over it reach the text box.
        var ghost = new TextBlock { Text = T(label), Foreground = muted, FontSize = 14, Margin = new Thickness(6, 7, 0, 0),
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Top };
        // The hint shows only while the text is empty; even a single space hides it.
        void Sync() => ghost.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Sync();
        Sync();
        // The hint sits under the box in one cell; Input frames this cell in place of the bare box.
        var cell = new Grid();
        cell.Children.Add(ghost);
        cell.Children.Add(box);
    }

    /// <summary>
    /// Groups mode searches the chats locator and other modes search the users locator. Rows appear
    /// only after the first edit of the query box, because Render is attached to TextChanged and
    /// not called here.
    /// </summary>
    async Task FillLocators(string mode, StackPanel list)
    {
        var uri = mode == "Groups" ? "ralrotra://chats" : "ralrotra://users";
        var result = await store.Api.Call("locator_search", new JsonObject { ["locator"] = uri, ["limit"] = 1000 });
        if (mode == "Devices")
            await FillPeople(list, "Messages from people you are expecting",
                Json.Rows(result, "expected_senders").Where(user => Json.Number(user, "id") != Json.Number(store.User, "id")).ToList(),
                person => Start("ralrotra://user?identity_id=" + Uri.EscapeDataString(Json.Text(person, "identity_id"))));
        var query = new TextBox { Margin = new Thickness(0) };
        PlaceholderText(query, mode == "Devices" ? "Sender nickname" : mode == "Groups" ? "Group nickname" : "Nickname");
        var keep = list.Children.Count + 1;
        list.Children.Add(Input(query));
        var renders = 0;
        async Task Render()
        {
            // Each keystroke replaces the rows below the query box; the box keeps its text and focus.
            // A render that a newer keystroke overtook adds nothing after its calls return.
            var ticket = ++renders;
            list.Children.RemoveRange(keep, list.Children.Count - keep);
            // The first directory hit becomes a single "Send location to" row; with no hit, a note
            // is shown instead.
            var match = Json.Rows(await store.Api.Call("locator_search", new JsonObject { ["locator"] = uri, ["query"] = query.Text.Trim(), ["limit"] = 200 })).FirstOrDefault();
            if (ticket != renders) return;
            if (match is null) list.Children.Add(Note("No matching people were found."));
            else await FillPeople(list, "Send location to", new List<JsonObject> { match }, person => Start("ralrotra://user?identity_id=" + Uri.EscapeDataString(Json.Text(person, "identity_id"))));
            // Runs common_search for one type, drops the user's own row, sorts by name ignoring
            // case, and stops if a newer render has begun. The heading always shows for Groups,
            // but otherwise only when there are results.
            async Task FillSearch(string heading, string kind, Func<JsonObject, string> link)
            {
                var people = Json.Rows(await store.Api.Call("common_search", null, new JsonObject { ["query"] = query.Text.Trim(), ["types"] = kind, ["limit"] = 200 }))
                    .Where(person => Json.Number(person, "id") != Json.Number(store.User, "id"))
                    .OrderBy(person => Json.Name(person), StringComparer.CurrentCultureIgnoreCase).ToList();
                if (ticket != renders) return;
                if (mode == "Groups" || people.Count > 0) list.Children.Add(Note(heading));
                foreach (var person in people)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
                    Dock(row, new Avatar(person) { Margin = new Thickness(10, 0, 0, 0) });
                    var open = BareButton(new TextBlock { Text = Json.Name(person), Foreground = accent }, () => Start(link(person)));
                    open.Margin = new Thickness(10, 0, 0, 0);
                    row.Children.Add(open);
                    list.Children.Add(row);
                }
            }
            // Users and Groups modes add one typed search. Devices mode adds a device search, with
            // links carrying sender=1, only when devices_list returns at least one device.
            if (mode != "Devices") await FillSearch(mode == "Groups" ? "Groups" : "Users", mode == "Groups" ? "group" : "user", person => "ralrotra://user?identity_id=" + Uri.EscapeDataString(Json.Text(person, "identity_id")));
            if (mode == "Devices" && Json.Rows(await store.Api.Call("devices_list"), "devices").Count > 0)
                await FillSearch("Devices", "device", person => "ralrotra://user?identity_id=" + Uri.EscapeDataString(Json.Text(person, "identity_id")) + "&sender=1");
        }
        query.TextChanged += async (_, _) => await Run(Render, true);
    }
}
