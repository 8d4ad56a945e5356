using System.IO; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Text; using System.Text.Json; using System.Text.Json.Nodes; using System.Text.RegularExpressions;
namespace ObroZo.Core;
public sealed class ApiException(int status,string message):Exception(message){public int Status{get;}=status;}
public sealed class Api:IDisposable{public static readonly Uri Origin=new Uri("https://messenger.example");public string Token{get;set;}="";public string DeviceId{get;set;}="";private readonly HttpClient client;private DateTimeOffset retryAfter;
public Api(HttpMessageHandler? handler=null){var actual=handler??new HttpClientHandler{CheckCertificateRevocationList=true,AllowAutoRedirect=false};client=new HttpClient(actual){Timeout=TimeSpan.FromSeconds(45),DefaultRequestVersion=HttpVersion.Version11,DefaultVersionPolicy=HttpVersionPolicy.RequestVersionOrLower};}
/// <summary>
/// While a 429 back-off is active, requests fail locally and nothing is sent.
/// </summary>
private HttpRequestMessage Request(HttpMethod method,Uri url,HttpContent? content=null){if(DateTimeOffset.UtcNow<retryAfter)throw new ApiException(429,"Server rate limit. Please try again shortly.");var message=new HttpRequestMessage(method,url){Content=content};message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));message.Headers.UserAgent.ParseAdd("ObroZo-Windows/0.3");if(Token.Length>0)message.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Token);if(DeviceId.Length>0)message.Headers.Add("X-UZ-Device",DeviceId);return message;}
/// <summary>
/// An absolute Retry-After date is preferred, then a delta, and otherwise the back-off defaults to
/// one minute.
/// </summary>
private void RateLimit(HttpResponseMessage response){if(response.StatusCode==HttpStatusCode.TooManyRequests)retryAfter=response.Headers.RetryAfter?.Date??DateTimeOffset.UtcNow.Add(response.Headers.RetryAfter?.Delta??TimeSpan.FromMinutes(1));}
static async Task<T> Within<T>(Task<T> operation,TimeSpan limit){if(await Task.WhenAny(operation,Task.Delay(limit))!=operation)throw new IOException("Could not reach RalroTra. Check the connection and try again.");return await operation;}
/// <summary>
/// A linked 45 s deadline is added. A timeout is reported as a connection error, and cancellation
/// by the caller propagates unchanged. Any non-success status, non-object JSON or missing "ok" flag
/// throws, using the server's "error" text when it is non-empty.
/// </summary>
private async Task<JsonObject> Send(HttpRequestMessage request,CancellationToken cancellation){var caller=cancellation;using var deadline=CancellationTokenSource.CreateLinkedTokenSource(caller);deadline.CancelAfter(TimeSpan.FromSeconds(45));cancellation=deadline.Token;HttpResponseMessage response;try{response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);}catch(OperationCanceledException) when(!caller.IsCancellationRequested){throw new IOException("Could not reach RalroTra. Check the connection and try again.");}using(response){RateLimit(response);byte[] bytes;try{bytes=await ReadBounded(response.Content,32<<20,cancellation);}catch(OperationCanceledException) when(!caller.IsCancellationRequested){throw new IOException("Could not reach RalroTra. Check the connection and try again.");}JsonObject? json=null;try{json=JsonNode.Parse(bytes) as JsonObject;}catch(JsonException){}if(!response.IsSuccessStatusCode||json==null||!Json.Flag(json,"ok"))throw new ApiException((int)response.StatusCode,(json==null?null:Json.Text(json,"error")) is {Length:>0} error?error:$"Server returned HTTP {(int)response.StatusCode}");return json;}}
/// <summary>
/// Endpoint names are limited to lowercase letters and underscores, so they cannot change the path.
/// Query keys and values are escaped.
/// </summary>
public async Task<JsonObject> Call(string endpoint,JsonObject? body=null,Dictionary<string,string>? query=null,CancellationToken cancellation=default){if(!Regex.IsMatch(endpoint,"^[a-z_]+$"))throw new ArgumentException("Invalid endpoint");var q=query==null?"":"?"+string.Join("&",query.Select(pair=>Uri.EscapeDataString(pair.Key)+"="+Uri.EscapeDataString(pair.Value)));using var request=Request(body==null?HttpMethod.Get:HttpMethod.Post,new Uri(Origin,"/api/"+endpoint+".php"+q),body==null?null:new StringContent(body.ToJsonString(),Encoding.UTF8,"application/json"));return await Send(request,cancellation);}
/// <summary>
/// Quotes and line breaks in the filename are replaced so the multipart header cannot be broken.
/// Only avatar uploads declare the real MIME type for the file part.
/// </summary>
public async Task<JsonObject> Upload(byte[] data,string filename,int conversation,bool avatar=false,string mime="application/octet-stream",bool voice=false,CancellationToken cancellation=default){using var content=new MultipartFormDataContent();if(!avatar){content.Add(new StringContent(conversation.ToString()),"conversation_id");content.Add(new StringContent("1"),"client_encrypted");content.Add(new StringContent(mime),"mime_type");if(voice)content.Add(new StringContent("1"),"voice");}var file=new ByteArrayContent(data); file.Headers.ContentType=new MediaTypeHeaderValue(avatar?mime:"application/octet-stream");var name=Path.GetFileName(filename).Replace('"','_').Replace('\r','_').Replace('\n','_');content.Add(file,avatar?"avatar":"file",name);using var request=Request(HttpMethod.Post,new Uri(Origin,avatar?"/api/avatar_upload.php":"/api/files_upload.php"),content);var response=await Send(request,cancellation);return avatar?response:response["file"] as JsonObject??throw new IOException("File upload response is missing");}
public async Task<JsonObject> UploadConversationAvatar(byte[] data,string filename,int conversation,string mime,CancellationToken cancellation=default){using var content=new MultipartFormDataContent();content.Add(new StringContent(conversation.ToString()),"conversation_id");var file=new ByteArrayContent(data);file.Headers.ContentType=new MediaTypeHeaderValue(mime);content.Add(file,"avatar",Path.GetFileName(filename));using var request=Request(HttpMethod.Post,new Uri(Origin,"/api/conversation_avatar_upload.php"),content);return await Send(request,cancellation);}
/// <summary>
/// Only https on the origin host and default port is accepted, with no user info and only the
/// /api/file.php path. This stops a server-given path from redirecting the token elsewhere.
/// </summary>
public static Uri DownloadUri(string path){if(!Uri.TryCreate(Origin,path,out var url)||url.Scheme!="https"||url.Host!=Origin.Host||!url.IsDefaultPort||url.UserInfo.Length>0||url.AbsolutePath!="/api/file.php")throw new IOException("Untrusted file download URL");return url;}
public async Task<byte[]> Download(string path,CancellationToken cancellation=default){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);deadline.CancelAfter(TimeSpan.FromSeconds(45));cancellation=deadline.Token;using var request=Request(HttpMethod.Get,DownloadUri(path));using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);RateLimit(response);if(response.StatusCode!=HttpStatusCode.OK)throw new ApiException((int)response.StatusCode,(int)response.StatusCode switch{401=>"Your session has expired. Sign in again to download this file.",403 or 404=>"File not found or access is no longer available.",410=>"This file is no longer stored on the server. Ask the sender to send it again.",409=>"The stored file is incomplete. Ask the sender to send it again.",429=>"Too many downloads. Wait a moment and retry.",502 or 503 or 504=>"File storage is temporarily unavailable. Retry later.",_=>$"File download failed (HTTP {(int)response.StatusCode})"});return await ReadBounded(response.Content,26<<20,cancellation);}
public Task<byte[]> DownloadFile(JsonObject file,CancellationToken cancellation=default){var id=Json.Number(file,"id");if(id<=0)throw new IOException("Invalid attachment identifier");return Download("/api/file.php?id="+id,cancellation);}
/// <summary>
/// The declared Content-Length is checked first, but the streamed byte count is still enforced,
/// since the header may be missing or wrong.
/// </summary>
static async Task<byte[]> ReadBounded(HttpContent content,int limit,CancellationToken cancellation){if(content.Headers.ContentLength>limit)throw new IOException("Response exceeds the size limit");using var stream=await content.ReadAsStreamAsync(cancellation);using var output=new MemoryStream();byte[] buffer=new byte[64<<10];int count;while((count=await stream.ReadAsync(buffer,cancellation))>0){if(output.Length+count>limit)throw new IOException("Response exceeds the size limit");output.Write(buffer,0,count);}return output.ToArray();}
public void Dispose()=>client.Dispose();}
/// <summary>
/// Keeps only the last path segment, strips bidirectional override characters (U+202A–202E,
/// U+2066–2069), and replaces control and reserved characters. Windows device names such as
/// "COM1.txt" get an underscore prefix. Names are cut to 180 chars, keeping an extension of up to
/// 20 chars and never leaving a lone high surrogate at the cut.
/// </summary>
public static class AttachmentName{public static string Safe(string? original){string name=(original??"").Replace('\\','/').Split('/').Last();name=new string(name.Where(character=>!(character is >= (char)8234 and <= (char)8238 or >= (char)8294 and <= (char)8297)).Select(character=>char.IsControl(character)||"<>:\"|?*".Contains(character)?'_':character).ToArray()).Trim().TrimEnd('.',' ');if(name.Length==0)return "attachment";string stem=name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();if(stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" or ['C','O','M',>='1' and <='9' or '¹' or '²' or '³'] or ['L','P','T',>='1' and <='9' or '¹' or '²' or '³'])  name="_"+name;if(name.Length<=180)return name;string extension=Path.GetExtension(name);if(extension.Length>20)extension="";string trimmed=name[..(180-extension.Length)].TrimEnd('.',' ');if(trimmed.Length>0&&char.IsHighSurrogate(trimmed[^1]))trimmed=trimmed[..^1];return trimmed+extension;}public static string AudioExtension(string name)=>Path.GetExtension(Safe(name)).ToLowerInvariant() is ".wav" or ".mp3" or ".ogg" or ".aac" or ".flac"?Path.GetExtension(Safe(name)).ToLowerInvariant():".m4a";}
