/*
 * Implements the chat window's actions: opening direct conversations from a username, showing chat
 * identity and member info, starting calls, handling attachments (saving, image preview, audio
 * playback), recording voice messages, and an emoji picker built from embedded PNG resources. Most
 * actions read shared state from `store`: the current user, the selected conversation, the
 * conversation rows and the members. They then redraw through `ShowWorkspace`,
 * `RefreshChatIdentity` or `RenderList`. Downloaded attachment bytes are zeroed once they have
 * been written or decoded. Emoji pictures are cached in a static map keyed by hex code point, and
 * a lookup that found nothing is cached as null.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using ObroZo.Core;

namespace ObroZo;

public sealed partial class MainWindow : Window {
/// <summary>
/// Keeps only the leading run of letters and digits, so "alice, hi" becomes "alice". It then
/// searches users and opens a direct conversation with the row whose username matches
/// case-insensitively. It returns quietly on an empty name, on no match, or when the match is the
/// current user.
/// </summary>
async Task OpenUsernameInChat(string value){
var username=new string(value.TakeWhile(char.IsLetterOrDigit).ToArray());
if(username.Length==0)return;
var response=await store.Api.Call("users_search",null,new Dictionary<string,string>{["q"]=username});
var match=Json.Rows(response,"users").FirstOrDefault(row=>Json.Text(row,"username").Equals(username,StringComparison.OrdinalIgnoreCase));
if(match is null||Json.Number(match,"id")==Json.Number(store.User,"id"))return;
await store.CreateConversation([Json.Number(match,"id")],"",false);
ShowWorkspace();
}
/// <summary>
/// Skips the first seven characters and parses the rest as JSON. A result is returned only when
/// both "lat" and "lon" parse as invariant-culture numbers that are finite, with |lat| ≤ 90 and
/// |lon| ≤ 180. For example, lat "91" gives null, and malformed JSON also gives null.
/// </summary>
static (double Lat,double Lon)? ParseLocation(string text){
try{
var node=JsonNode.Parse(text[7..]);
if(double.TryParse(Json.Text(node,"lat"),NumberStyles.Float,CultureInfo.InvariantCulture,out var latitude)
&&double.TryParse(Json.Text(node,"lon"),NumberStyles.Float,CultureInfo.InvariantCulture,out var longitude)
&&double.IsFinite(latitude)&&double.IsFinite(longitude)&&Math.Abs(latitude)<=90&&Math.Abs(longitude)<=180)return(latitude,longitude);
}catch(JsonException){}
return null;
}
/// <summary>
/// Creates, but does not show, a window owned by and centred on this one. It takes the main
/// window's colours, font and flow direction, translates the title through `T`, and wraps the
/// content in `Scroll`.
/// </summary>
Window Dialog(string title,UIElement child,double width=500,double height=500)=>new(){
Owner=this,Title=T(title),Width=width,Height=height,MinWidth=360,MinHeight=300,Content=Scroll(child),
Background=background,Foreground=ink,FontFamily=FontFamily,FontSize=14,
WindowStartupLocation=WindowStartupLocation.CenterOwner,FlowDirection=FlowDirection
};
/// <summary>
/// The key pairs the current user id with the conversation id, so user 5 and conversation 12 give
/// "5:12" and archive state stays separate per account.
/// </summary>
string ArchiveKey(int conversation)=>$"{Json.Number(store.User,"id")}:{conversation}";
/// <summary>
/// Unlike `OpenUsernameInChat`, this throws `IOException` when no user matches or when the match is
/// the current user.
/// </summary>
async Task OpenPendingContact(){
var username=ContactLinks.Take();
if(username is null)return;
var response=await store.Api.Call("users_search",null,new Dictionary<string,string>{["q"]=username});
var match=Json.Rows(response,"users").FirstOrDefault(row=>Json.Text(row,"username").Equals(username,StringComparison.OrdinalIgnoreCase))
?? throw new IOException("Contact not found");
if(Json.Number(match,"id")==Json.Number(store.User,"id"))throw new IOException("Contact not found");
SaveDraft();
await store.CreateConversation([Json.Number(match,"id")],"",false);
// Reads `store.Selected` after `CreateConversation` and removes that chat from the archive. It
// then closes the archive view and switches to the Chats page so the chat is visible.
preferences.ArchivedChats.Remove(ArchiveKey(store.Selected));
preferences.Save();
archiveOpen=false;
page="Chats";
ShowWorkspace();
}
/// <summary>
/// The online flag takes precedence. Otherwise `last_seen_at` is read as Unix seconds, accepted
/// only from 1 up to the largest value `FromUnixTimeSeconds` accepts, and formatted as local time
/// with "g" in the preferred language. Any other value shows "Offline".
/// </summary>
string Presence(JsonObject person){
if(Json.Flag(person,"is_online"))return T("Online");
return long.TryParse(Json.Text(person,"last_seen_at"),out var seen) && seen>0 && seen<=253402300799
?DateTimeOffset.FromUnixTimeSeconds(seen).ToLocalTime().ToString("g",CultureInfo.GetCultureInfo(preferences.Language))
:T("Offline");
}
/// <summary>
/// Does nothing without a selected chat or before the avatar host exists. In a direct chat the
/// shown person is the first member other than the current user, falling back to the conversation
/// row. Only direct chats get the green online dot and a presence line.
/// </summary>
void RefreshChatIdentity(){
if(store.Selected<=0 || chatAvatarHost is null)return;
var conversation=store.Conversations.FirstOrDefault(row=>Json.Number(row,"id")==store.Selected);
bool group=Json.Text(conversation,"type")=="group";
var person=group ? conversation : (store.Members.FirstOrDefault(member=>Json.Number(member,"id")!=Json.Number(store.User,"id"))??conversation);
chatAvatarHost.Children.Clear();
chatAvatarHost.Children.Add(new Avatar(Json.Name(conversation),Json.Text(person,"avatar_url"),accent,40));
if(!group&&Json.Flag(person,"is_online"))chatAvatarHost.Children.Add(new Border{Width=10,Height=10,CornerRadius=new CornerRadius(5),Background=System.Windows.Media.Brushes.LimeGreen,BorderBrush=panel,BorderThickness=new Thickness(2),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom});
if(chatPresence is not null)chatPresence.Text=group?"":Presence(person);
chatTitle.Text=ChatTitle();
}
/// <summary>
/// Group chats list every member including the current user, while direct chats leave the current
/// user out. Clicking the avatar changes it only in groups, although the hand cursor is always set.
/// </summary>
void ShowMembers(){
var panel=new StackPanel{Margin=new Thickness(30)};
var name=ChatTitle();
bool group=Json.Text(store.Conversations.FirstOrDefault(item=>Json.Number(item,"id")==store.Selected),"type")=="group";
var avatar=new Avatar(name,Json.Text(store.Conversations.FirstOrDefault(item=>Json.Number(item,"id")==store.Selected),"avatar_url"),accent,96)
{Cursor=Cursors.Hand};
if(group)avatar.MouseLeftButtonUp+=async(_,_)=>await Run(ChangeConversationAvatar);
panel.Children.Add(avatar);
panel.Children.Add(Text(name,22,true));
foreach(var person in store.Members.Where(person=>group || Json.Number(person,"id")!=Json.Number(store.User,"id"))) {
var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,10)};
row.Children.Add(new Avatar(Json.Name(person),Json.Text(person,"avatar_url"),accent,64));
var label=Text(Json.Name(person),15);
label.Margin=new Thickness(10,0,0,0);
label.VerticalAlignment=VerticalAlignment.Center;
row.Children.Add(label);
panel.Children.Add(row);
panel.Children.Add(Text("@"+Json.Text(person,"username")));
panel.Children.Add(new TextBlock{Text=Presence(person),Foreground=muted,FontSize=12,Margin=new Thickness(0,6,0,12)});
if(Json.Text(person,"bio").Length>0)panel.Children.Add(Text(Json.Text(person,"bio")));
}
// `Dialog` sets the translated "Info" title, which is then replaced by the untranslated chat name.
var window=Dialog("Info",panel,420,460);
window.Title=name;
var done=Button("Done",()=>{window.Close();return Task.CompletedTask;},false);
done.HorizontalAlignment=HorizontalAlignment.Left;
done.Margin=new Thickness(0,16,0,0);
panel.Children.Add(done);
window.Show();
}
/// <summary>
/// Nothing is uploaded if the picker is cancelled. Conversations are reloaded before
/// `RefreshChatIdentity` and `RenderList` run, so both read the new avatar row.
/// </summary>
async Task PickConversationAvatar(){
var dialog=new Microsoft.Win32.OpenFileDialog{Filter=Avatars.Filter,Multiselect=false};
if(dialog.ShowDialog(this)!=true)return;
await Run(async()=>{
await store.UpdateConversationAvatar(dialog.FileName);
chatTitle.Text=ChatTitle();
await store.LoadConversations();
RefreshChatIdentity();
RenderList();
},false);
}
/// <summary>
/// Only one call window exists at a time, and a second request just activates the open one. The
/// `Closed` handler empties `calls` again so a later call can start.
/// </summary>
async Task StartCall(string kind){
if(store.Selected==0)return;
if(calls.Count>0){calls[0].Activate();return;}
string label=Json.Name(store.Conversations.FirstOrDefault(row=>Json.Number(row,"id")==store.Selected));
var call=new CallWindow(this,label);
calls.Add(call);
call.Closed+=(_,_)=>calls.Remove(call);
await call.Start(store.Api.Token,store.Selected,kind,preferences,label,0,isDark);
}
/// <summary>
/// The suggested name passes through `AttachmentName.Safe`. The download starts only after a target
/// is chosen, and the bytes are zeroed even if the write throws.
/// </summary>
async Task SaveAttachment(JsonObject file){
var dialog=new Microsoft.Win32.SaveFileDialog{FileName=AttachmentName.Safe(Json.Name(file)),OverwritePrompt=true};
if(dialog.ShowDialog(this)!=true)return;
var bytes=await store.Download(file);
try{Vault.AtomicWrite(dialog.FileName,bytes);}
finally{CryptographicOperations.ZeroMemory(bytes);}
}
/// <summary>
/// The image is decoded by `AttachmentImages.Freeze` with a 1600 argument before the downloaded
/// buffer is zeroed.
/// </summary>
async Task PreviewImage(JsonObject file){
var bytes=await store.Download(file);
try{ShowPhoto(Json.Name(file),AttachmentImages.Freeze(bytes,1600));}
finally{CryptographicOperations.ZeroMemory(bytes);}
}
void ShowPhoto(string title,ImageSource image) {
var img=new Image{Source=image,Stretch=Stretch.Uniform};
var window=new Window{Owner=this,Title=title,Width=960,Height=720,MinWidth=360,MinHeight=280,Content=new ScrollViewer{Content=img,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto},Background=ColorBrush("#111111"),WindowStartupLocation=WindowStartupLocation.CenterOwner};
window.Show();
}
/// <summary>
/// Each clip gets a unique GUID file name under `Vault.Root/Playback`, with an extension from
/// `AttachmentName.AudioExtension`.
/// </summary>
async Task PlayAudio(JsonObject file){
var bytes=await store.Download(file);
string path=Path.Combine(Vault.Root,"Playback",Guid.NewGuid().ToString("N")+AttachmentName.AudioExtension(Json.Name(file)));
try{Vault.AtomicWrite(path,bytes);}
finally{CryptographicOperations.ZeroMemory(bytes);}
// A WPF element can have only one parent panel, so the player is detached from its current panel
// before being docked at the bottom of `root`.
if(voicePlayer.Parent is Panel parent)parent.Children.Remove(voicePlayer);
Dock(root,voicePlayer,System.Windows.Controls.Dock.Bottom);
// The player lets go of the previous clip before it is deleted; an IOException while deleting it is
// ignored, so playback still moves on to the new file.
voicePlayer.Close();
if(voiceFile is not null){try{File.Delete(voiceFile);}catch(IOException){}}voiceFile=path;
// Removing the handler before adding it keeps exactly one `VoiceFailed` subscription however many
// clips are played.
voicePlayer.MediaFailed-=VoiceFailed;voicePlayer.MediaFailed+=VoiceFailed;
voicePlayer.Source=new Uri(path);voicePlayer.Play();
}
/// <summary>
/// Shows the media exception's message, or a translated fallback when there is none.
/// </summary>
void VoiceFailed(object? sender,ExceptionRoutedEventArgs args)=>SetStatus(args.ErrorException?.Message??T("Preview unavailable"));
void ShowLocation(){OpenLocationPicker();}
/// <summary>
/// The voice sender is captured before the dialog opens, and the send uses it. The recorder is
/// released in one of two places: `SendTo`'s `finally`, or the window's `Closed` handler when no
/// send started.
/// </summary>
void ShowRecorder(){
var sendVoice=store.CaptureVoiceSender();
var recorder=new VoiceRecorder();
var panel=new StackPanel{Margin=new Thickness(24)};
var state=Text(T("Record up to 60 seconds. Audio is encrypted before upload."),14);
panel.Children.Add(state);
var window=Dialog("Voice message",panel,500,320);
var dismissed=false;
var clock=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(200)};
// Shows elapsed whole seconds, so 65.7 s displays as 01:05.
clock.Tick+=(_,_)=>state.Text=$"{TimeSpan.FromSeconds(Math.Floor(recorder.Seconds)):mm\\:ss}";
var start=Button("Record",async()=>{recorder.Start();state.Text=T("Recording... Stop to send.");clock.Start();},false);
// Disabling the button after its first click stops `recorder.Start` from running twice.
start.Click+=(_,_)=>start.IsEnabled=false;
panel.Children.Add(start);
panel.Children.Add(Button("Stop and send",async()=>{
// `dismissed` blocks a second send. It is set before `window.Close` so the `Closed` handler does
// not dispose the recorder mid-send.
if(dismissed)return;
dismissed=true;
window.Close();
// `InvalidOperationException` resets the dialog state and shows its message, and other errors go
// to the status bar. The `finally` still disposes the recorder on every path, including the early
// return.
try{
await recorder.SendTo(sendVoice);
}catch(InvalidOperationException ex){dismissed=false;state.Text=ex.Message;start.IsEnabled=true;return;}
catch(Exception ex){
SetStatus(ex.Message);
}
finally{recorder.Dispose();}
},true));
// A dismissed recorder is sending and is released once the send ends.
window.Closed+=(_,_)=>{clock.Stop();if(!dismissed)recorder.Dispose();};
window.Show();
}
/// <summary>
/// A file counts as voice if its lower-cased name contains "uzvoice", its MIME type starts with
/// "audio/", or its extension is .m4a, .wav, .mp3 or .ogg.
/// </summary>
static bool IsVoice(JsonObject file)=>Json.Name(file).ToLowerInvariant().Contains("uzvoice")|| Json.Text(file,"mime_type").StartsWith("audio/",StringComparison.OrdinalIgnoreCase)
|| new[]{".m4a",".wav",".mp3",".ogg"}.Contains(Path.GetExtension(Json.Name(file).ToLowerInvariant()));
/// <summary>
/// The waveform is a fixed set of twelve bar heights and is not derived from the audio. A click
/// plays the file, and any exception goes to the status bar.
/// </summary>
Border VoiceBubble(JsonObject file){
var content=new StackPanel{Orientation=Orientation.Horizontal,Width=220,Height=44};
var play=new Border{Width=36,Height=36,CornerRadius=new CornerRadius(18),Background=new SolidColorBrush(Color.FromRgb(224,239,255)),
Child=new TextBlock{Text="▶",Foreground=new SolidColorBrush(Color.FromRgb(46,115,250)),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,FontSize=14}};
content.Children.Add(play);
var wave=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(8,0,0,0)};
foreach(var bar in new[]{10,16,22,14,26,18,12,24,16,20,11,23})
wave.Children.Add(new Border{Width=3,Height=bar,Margin=new Thickness(1.5,0,1.5,0),CornerRadius=new CornerRadius(1.5),Background=new SolidColorBrush(Color.FromRgb(115,133,153)),VerticalAlignment=VerticalAlignment.Center});
content.Children.Add(wave);
var bubble=new Border{Child=content,Cursor=Cursors.Hand,Margin=new Thickness(0,4,0,4)};
bubble.MouseLeftButtonUp+=async(_,_)=>{try{await PlayAudio(file);}catch(Exception ex){SetStatus(ex.Message);}};
return bubble;
}
/// <summary>
/// Each `Fill` increments `pageGeneration`, and the loop stops if a newer `Fill` has started. A
/// page shows at most 96 cells, and code points without a picture are skipped. Clicking a cell
/// copies its emoji, and the first page is shown at once.
/// </summary>
StackPanel BuildEmojiPanel(){
var panel=new StackPanel{Margin=new Thickness(0,0,0,8)};
var pages=EmojiPages();
var grid=new WrapPanel{Orientation=Orientation.Horizontal};
var tabs=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,8)};
int pageGeneration=0;
void Fill(IReadOnlyList<string> values){
var generation=++pageGeneration;
grid.Children.Clear();
foreach(var value in values.Take(96)){
if(generation!=pageGeneration)break;
var iconWidth=SystemParameters.SmallIconWidth;
// The lookup key is the uppercase hex of the first code point, so U+1F600 becomes "1F600".
var picture=EmojiPicture(char.ConvertToUtf32(value,0).ToString("X"));
if(generation!=pageGeneration)break;
if(picture is null)continue;
// Each cell is at least the system small-icon size and never smaller than 1.
var cell=new Border{Width=Math.Max(Math.Max(iconWidth,picture.Width),1),Height=Math.Max(Math.Max(SystemParameters.SmallIconHeight,picture.Height),1),Margin=new Thickness(2),Cursor=Cursors.Hand,Child=new Image{Source=picture,Width=Math.Max(iconWidth,picture.Width),Height=Math.Max(SystemParameters.SmallIconHeight,picture.Height),Stretch=Stretch.Uniform},
ToolTip=value};
cell.MouseLeftButtonUp+=(_,_)=>{CopyText(value);};
grid.Children.Add(cell);
}
}
foreach(var item in pages){
var tab=new Border{CornerRadius=new CornerRadius(12),Padding=new Thickness(10,5,10,5),Margin=new Thickness(0,0,6,0),Background=new SolidColorBrush(System.Windows.Media.Color.FromArgb(18,0,0,0)),Cursor=Cursors.Hand,Child=new TextBlock{Text=T(item.Name),FontSize=13}};
tab.MouseLeftButtonUp+=(_,_)=>Fill(item.Values);
tabs.Children.Add(tab);
}
panel.Children.Add(new ScrollViewer{Content=tabs,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled});
panel.Children.Add(new ScrollViewer{Content=grid,Height=180,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
Fill(pages[0].Values);
return panel;
}
/// <summary>
/// The resource map is built on first use from manifest names ending in ".png", keyed by the
/// segment before the extension, so "A.Emoji.1F600.png" maps under "1F600". Listed I/O, format and
/// argument errors leave the picture null, and `ToDictionary` throwing on a duplicate key leaves
/// `emojiResources` null so the map is rebuilt on the next call. The result, null included, is
/// cached, so a code is never looked up twice.
/// </summary>
static System.Windows.Media.Imaging.BitmapSource EmojiPicture(string code){
if(EmojiCache.TryGetValue(code,out var cached))return cached;
System.Windows.Media.Imaging.BitmapSource picture=null;
try{
emojiResources??=Assembly.GetExecutingAssembly().GetManifestResourceNames()
 .Where(name=>name.EndsWith(".png",StringComparison.OrdinalIgnoreCase))
 .ToDictionary(name=>Path.GetFileNameWithoutExtension(name.Split('.').Reverse().Skip(1).First()),
 name=>name,StringComparer.OrdinalIgnoreCase);
if(emojiResources.TryGetValue(code,out var name)) {
using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
if(stream is not null){
using var memory=new MemoryStream();
stream.CopyTo(memory);
picture=AttachmentImages.Freeze(memory.ToArray(),64);
}
}
}catch(Exception ex) when(ex is IOException or NotSupportedException or InvalidOperationException or ArgumentException or SixLabors.ImageSharp.UnknownImageFormatException or SixLabors.ImageSharp.InvalidImageContentException){}
EmojiCache[code]=picture;
return picture;
}
/// <summary>
/// `Range` expands inclusive code point ranges, so (0x1F600, 0x1F64F) yields 80 strings. Code
/// points without an embedded picture are dropped later by `Fill`.
/// </summary>
static (string Name,string[] Values)[] EmojiPages(){
static string[] Range(params (int First,int Last)[] ranges)=>ranges.SelectMany(item=>Enumerable.Range(item.First,item.Last-item.First+1))
 .Select(char.ConvertFromUtf32).ToArray();
return new[]{
("Smileys",Range((0x1F600,0x1F64F))),
("People",Range((0x1F466,0x1F487),(0x1F9B0,0x1F9FF),(0x1FA70,0x1FAFF))),
("Animals",Range((0x1F400,0x1F43F),(0x1F980,0x1F9AE))),
("Food",Range((0x1F32D,0x1F37F))),
("Travel",Range((0x1F680,0x1F6FF))),
("Activity",Range((0x1F3A0,0x1F3FF))),
("Objects",Range((0x1F4A0,0x1F4FF),(0x1F500,0x1F5FF))),
("Symbols",Range((0x2600,0x27BF),(0x2B00,0x2BFF),(0x2300,0x23FF),(0x1F7E0,0x1F7FF)))
};
}
}
