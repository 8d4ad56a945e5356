/*
 * Puts the app in the notification area with an icon, a two-item menu and balloon notifications.
 * The open item, a double-click on the icon and a click on a balloon all call restore; the exit
 * item calls exit. Dispose hides the icon before releasing it, the menu and the artwork.
 */
using System.Windows;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.IO;

namespace ObroZo;

public sealed class DesktopTray : IDisposable {
 private readonly WinForms.NotifyIcon icon;
 private readonly WinForms.ContextMenuStrip menu = new();
 private readonly Drawing.Icon artwork;

 public DesktopTray(Action restore, Action exit, Func<string, string> translate) {
  var resource = Application.GetResourceStream(
   new Uri("pack://application:,,,/Assets/AppIcon.ico"))!.Stream;
  // The resource stream is disposed once the icon has been built from it.
  using (resource) artwork = new Drawing.Icon(resource);
  menu.Items.Add(translate("Open ObroZo"), null, (_, _) => restore());
  menu.Items.Add(translate("Exit application"), null, (_, _) => exit());
  icon = new WinForms.NotifyIcon {
   Icon = artwork,
   Text = "ObroZo", ContextMenuStrip = menu, Visible = true
  };
  icon.DoubleClick += (_, _) => restore();
  icon.BalloonTipClicked += (_, _) => restore();
 }

 /// <summary>
 /// Shows an info balloon for 5000 ms; a click on it runs restore through the handler set in the
 /// constructor.
 /// </summary>
 public void Notify(string title, string text) =>
  icon.ShowBalloonTip(5000, title, text, WinForms.ToolTipIcon.Info);

 public void Dispose() {
  icon.Visible = false; icon.Dispose(); menu.Dispose(); artwork.Dispose();
 }
}
