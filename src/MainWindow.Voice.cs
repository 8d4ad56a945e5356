/*
 * Records a voice message in a modal dialog and hands the encoded audio to the caller. Start
 * begins recording and a 250 ms clock that shows elapsed time. Send encodes AAC and calls
 * sendVoice with the bytes and a callback that closes the dialog. Closing the dialog by any path
 * stops the clock and disposes the recorder.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObroZo;

public sealed partial class MainWindow
{
    async Task RecordVoice(Func<byte[], Action, Task> sendVoice)
    {
        if (VoiceRecorder.Devices() == 0) { MessageBox.Show(this, T("No microphone found")); return; }
        var recorder = new VoiceRecorder();
        var clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Declared early so button handlers can close it; Dialog assigns it before ShowDialog,
        // which is the first point a button can be clicked.
        Window window = null!;
        bool dismissed = false;
        var state = new TextBlock { Text = T("Recording…"), Foreground = ink, FontSize = 15, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        var start = BareButton(RecordGlyph(), () => {
            recorder.Start(); clock.Start();
            return Task.CompletedTask;
        });
        // When a click finds Seconds above zero, the Start button is disabled.
        start.Click += (_, _) => { if (recorder.Seconds > 0) start.IsEnabled = false; };
        // At 75 seconds the line reads "Recording… 01:15 / 01:00"; the limit text is fixed.
        clock.Tick += (_, _) => state.Text = $"{T("Recording…")} {TimeSpan.FromSeconds(recorder.Seconds):mm\\:ss} / 01:00";
        var send = Primary("Send", async () => {
            clock.Stop();
            state.Text = T("Encoding audio…");
            var data = await recorder.FinishAac();
            // dismissed is tested after encoding, so a dialog closed meanwhile sends nothing.
            try { if (dismissed) return; await sendVoice(data, () => window.Close()); if (page == "Chats") RenderMessages(); }
            finally { CryptographicOperations.ZeroMemory(data); UpdatePending(); }
        });
        var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0) };
        controls.Children.Add(BareButton(new TextBlock { Text = T("Cancel"), Foreground = Brushes.IndianRed, Margin = new Thickness(0, 8, 14, 8) }, () => { window.Close(); return Task.CompletedTask; }));
        controls.Children.Add(start);
        controls.Children.Add(send);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Text(Title.Split('.')[0], 17, true));
        panel.Children.Add(state);
        panel.Children.Add(controls);
        window = Dialog("Voice message", panel);
        window.Closed += (_, _) => { dismissed = true; clock.Stop(); recorder.Dispose(); };
        window.ShowDialog();
    }
}
