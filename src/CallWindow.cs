/*
 * Hosts a web call room in a private WebView2 window and keeps a server-side call record in step
 * with it. Start configures the browser and limits navigation, frames, downloads and permissions
 * to the API origin's call-room page. It then sets the auth cookie and navigates to the room.
 * Messages from that page drive StartOnServer and supply the call id. The first close is held back
 * so the call can be ended on the server and in the page before the window really closes. The
 * flags closed, closeRequested, finishing and finalClose are shared by every handler to stop work
 * once teardown has begun.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Web = Microsoft.Web.WebView2.Wpf;
using ObroZo.Core;
using WebCore = Microsoft.Web.WebView2.Core;

namespace ObroZo;

public sealed class CallWindow : Window {
 private readonly Web.WebView2 web;
 /// <summary>
 /// finalClose lets the second Close call from the Closing handler go through; finishing marks
 /// closes that the page triggers, so load errors are not reported for them.
 /// </summary>
 private bool closed, closeRequested, finishing, finalClose;
 private int activeCallId, conversationId;
 private bool starting;
 /// <summary>
 /// Holds the end-call request once it is made, so EndOnServer starts EndCall at most once per
 /// window.
 /// </summary>
 private Task? ending;

 public CallWindow(Window owner, string title) {
  Owner = owner; Title = title; Width = 460; Height = 760; MinWidth = 380; MinHeight = 500;
  WindowStartupLocation = WindowStartupLocation.CenterOwner;
  web = new Web.WebView2 {
   CreationProperties = new Web.CoreWebView2CreationProperties {
    UserDataFolder = Path.Combine(Vault.Root, "CallWebView"), IsInPrivateModeEnabled = true, ProfileName = "Calls"
   }
  };
  Content = web;
  // The first close is cancelled. It starts the server end, gives the page up to one second to
  // stop the call plus 150 ms to settle, then closes again with finalClose set. Further close
  // attempts during that wait are ignored.
  Closing += async (_, args) => {
   if (finalClose || closed) return;
   args.Cancel = true; if (closeRequested) return;
   closeRequested = true;
   _ = EndOnServer();
   try {
    await Task.WhenAny(StopWebCall(), Task.Delay(1000));
    await Task.Delay(150);
   } catch (Exception exception) when (exception is InvalidOperationException or COMException) {
   } finally {
    if (!closed) { finalClose = true; Close(); }
   }
  };
  // closed is set here, and handlers that run later check it before touching the window.
  Closed += (_, _) => { closed = true; web.Dispose(); };
 }

 /// <summary>
 /// Accepts only absolute https URLs on the API origin's host with the default port and no user
 /// info; for example, an explicit port such as :8443 fails the port check.
 /// </summary>
 private static bool Trusted(string value) =>
  Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
  uri.Scheme == "https" && uri.Host == Api.Origin.Host && uri.IsDefaultPort && uri.UserInfo.Length == 0;

 public async Task Start(
  string token, int conversation, string kind, Preferences preferences,
  string peer, int callId = 0, bool dark = false
 ) {
  callToken = token; activeCallId = callId; conversationId = conversation;
  // Any kind other than "video" is sent to the server as audio when the call is started.
  callKind = kind == "video" ? "video" : "audio"; Show();
  try {
   await web.EnsureCoreWebView2Async();
   // The user may have closed the window while the browser was starting up; stop without wiring
   // any handlers.
   if (closed || closeRequested) return;
   var core = web.CoreWebView2;
   core.Settings.AreDevToolsEnabled = false;
   core.Settings.AreDefaultContextMenusEnabled = false;
   core.Settings.IsPasswordAutosaveEnabled = false;
   core.Settings.IsGeneralAutofillEnabled = false;
   core.Settings.IsWebMessageEnabled = true;
   core.WebMessageReceived += (_, args) => {
    // Messages are handled only when both the sender and the current page are trusted and the page
    // is the call room.
    if (closed || !Trusted(args.Source) || !Trusted(core.Source) ||
        new Uri(core.Source).AbsolutePath != "/web/call-room.php")
     return;
    try {
     if (JsonNode.Parse(args.WebMessageAsJson) is not JsonObject message) return;
     // A start message for this conversation asks the server to create the call; StartOnServer
     // itself ignores repeats.
     if (Json.Text(message, "type") == "start" && Json.Number(message, "conversation_id") == conversationId) {
      _ = StartOnServer(); return;
     }
     var identifier = Json.Number(message, "call_id");
     // A call id from the page is taken only if none is known yet and only for this conversation,
     // so a later close can end that call.
     if (activeCallId == 0 && identifier > 0 &&
         Json.Number(message, "conversation_id") == conversationId) {
      activeCallId = identifier;
     }
     // If the user asked to close before the id was known, the end request goes out as soon as a
     // message supplies one.
     if (closeRequested) _ = EndOnServer();
     // BeginInvoke queues Close on the dispatcher instead of calling it from inside the browser
     // event.
     if (Json.Text(message, "type") == "closed") {
      finishing = true; Dispatcher.BeginInvoke(() => { if (!closed) Close(); });
     }
    } catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException) { }
   };
   core.WindowCloseRequested += (_, _) => {
    finishing = true; Dispatcher.BeginInvoke(() => { if (!closed) Close(); });
   };
   // Untrusted URLs are blocked. Trusted URLs off the call-room path close the window.
   core.NavigationStarting += (_, args) => {
    if (!Trusted(args.Uri)) { args.Cancel = true; return; }
    if (new Uri(args.Uri).AbsolutePath != "/web/call-room.php") {
     finishing = true; args.Cancel = true;
     Dispatcher.BeginInvoke(() => { if (!closed) Close(); });
    }
   };
   // Subframe navigation, popups and downloads are all refused.
   core.FrameNavigationStarting += (_, args) => args.Cancel = true;
   core.NewWindowRequested += (_, args) => args.Handled = true;
   core.DownloadStarting += (_, args) => args.Cancel = true;
   // Only microphone or camera requests from a trusted URL can be allowed, and only after the user
   // answers yes. The deferral keeps the request open while the dialog is shown. A close during
   // the dialog leaves State unset.
   core.PermissionRequested += async (_, args) => {
    if (!Trusted(args.Uri) ||
        args.PermissionKind is not
          (WebCore.CoreWebView2PermissionKind.Microphone or WebCore.CoreWebView2PermissionKind.Camera)) {
     args.State = WebCore.CoreWebView2PermissionState.Deny; return;
    }
    var kindLabel = args.PermissionKind == WebCore.CoreWebView2PermissionKind.Microphone ? "microphone" : "camera";
    var deferral = args.GetDeferral();
    try {
     var result = await Dispatcher.InvokeAsync(() => closed || closeRequested ?
      MessageBoxResult.No :
      MessageBox.Show(
       this, "Allow RalroTra to use " + kindLabel + " for this call?", "ObroZo",
       MessageBoxButton.YesNo, MessageBoxImage.Question)).Task;
     if (closed || closeRequested) return;
     args.State = result == MessageBoxResult.Yes
      ? WebCore.CoreWebView2PermissionState.Allow
      : WebCore.CoreWebView2PermissionState.Deny;
    } finally { deferral.Complete(); }
   };
   // The token reaches the page as a secure, HttpOnly, strict SameSite cookie for the API host, so
   // page scripts cannot read it through document.cookie.
   var cookie = core.CookieManager.CreateCookie("auth_token", token, Api.Origin.Host, "/");
   cookie.IsSecure = true; cookie.IsHttpOnly = true;
   cookie.SameSite = WebCore.CoreWebView2CookieSameSiteKind.Strict;
   core.CookieManager.AddOrUpdateCookie(cookie);
   // Load failures are reported only while the window is open and not closing. Cancelled
   // navigations, such as those blocked above, are skipped.
   core.NavigationCompleted += (_, args) => {
    if (!closed && !closeRequested && !finishing &&
        args.WebErrorStatus != WebCore.CoreWebView2WebErrorStatus.OperationCanceled &&
        (!args.IsSuccess || args.HttpStatusCode >= 400)) {
     MessageBox.Show(
      this, Translations.Get("Could not load the call. Check your connection and try again.",
       preferences.Language), "ObroZo", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
   };
   core.Navigate(CallRoom.Address(conversation, callId, kind, preferences.Language, dark, peer).AbsoluteUri);
  } catch {
   if (!closed) Close();
   throw;
  }
 }

 private string callToken = "", callKind = "audio";
 /// <summary>
 /// Nothing is sent until both a call id and a token exist.
 /// </summary>
 private Task EndOnServer() {
  if (activeCallId <= 0 || callToken.Length == 0) return Task.CompletedTask;
  return ending ??= EndCall(callToken, activeCallId);
 }
 /// <summary>
 /// Uses its own Api instance and swallows network and API errors, so a failed end request does not
 /// hold up closing.
 /// </summary>
 private static async Task EndCall(string token, int identifier) {
  using var api = new Api { Token = token };
  try {
   await api.Call("calls", new JsonObject { ["action"] = "end", ["call_id"] = identifier });
  } catch (Exception exception) when (exception is IOException or ApiException or HttpRequestException
    or OperationCanceledException) { }
 }
 /// <summary>
 /// Asks the page to hang up if it defines the hook; errors from a browser that is already torn
 /// down are ignored.
 /// </summary>
 private async Task StopWebCall() {
  try {
   if (web.CoreWebView2 is not null) await web.ExecuteScriptAsync("window.RalroTraEndCall && window.RalroTraEndCall()");
  } catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
 }

 private async Task StartOnServer() {
  // starting is never reset, so each window makes at most one start request, and none once a call
  // id is known.
  if (starting || closed || closeRequested || activeCallId > 0 || conversationId <= 0) return;
  starting = true;
  using var api = new Api { Token = callToken };
  try {
   var result = await api.Call("calls", new JsonObject {
    ["action"] = "start", ["conversation_id"] = conversationId, ["kind"] = callKind
   });
   // A call id of zero or less is treated as a failure.
   activeCallId = Json.Number(result, "call_id");
   if (activeCallId <= 0) throw new IOException("Could not start the call");
   // If the window was closed while the request ran, the new call is ended right away instead of
   // being announced to the page.
   if (closed || closeRequested) { await EndOnServer(); return; }
   await web.ExecuteScriptAsync($"window.RalroTraNativeCallStarted({activeCallId})");
  } catch (Exception exception) when (exception is IOException or ApiException or HttpRequestException
    or OperationCanceledException or InvalidOperationException or COMException) {
   // A call that was created before a later step failed is ended on the server. The page is then
   // told the start failed if the window is still open.
   if (activeCallId > 0) await EndOnServer();
   if (closed || closeRequested) return;
   try { await web.ExecuteScriptAsync("window.RalroTraNativeCallFailed && window.RalroTraNativeCallFailed()"); }
   catch (Exception script) when (script is InvalidOperationException or COMException) { }
  }
 }
}
