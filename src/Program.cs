/*
 * Starts the WPF app: Main initializes the startup log, calls Run, and on any exception logs it,
 * shows an error box unless "--startup-check" was passed, and sets exit code 1. Run chooses the
 * render mode and uses a named signal so a second instance only notifies the first one and
 * returns. The first instance deletes GUID-named Playback files and shows MainWindow, which it
 * restores whenever another instance signals.
 */
using System.IO;
using System.Windows;
using System.Security.Cryptography;
using ObroZo.Core;
using NAudio.Wave;
namespace ObroZo;
static class Program{[STAThread] public static void Main(string[] args){bool diagnostic=args.Contains("--startup-check",StringComparer.OrdinalIgnoreCase);StartupLog.Initialize(diagnostic);try{Run(args,diagnostic);}catch(Exception error){ StartupLog.Write("startup-failed",error); if(!diagnostic)System.Windows.MessageBox.Show("ObroZo could not start.\n"+error.GetType().Name+"\nDiagnostics: "+StartupLog.FilePath,"ObroZo",MessageBoxButton.OK,MessageBoxImage.Error);Environment.ExitCode=1;}}
static void Run(string[] args,bool diagnostic){bool wine=StartupCompatibility.IsWine(); bool softwareRendering=StartupCompatibility.SoftwareRendering(wine,args); if(softwareRendering) System.Windows.Media.RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly; StartupLog.Write($"wine={wine} software-rendering={softwareRendering} diagnostic={diagnostic}");
    // Only these three exception types are logged and skipped; any other registration failure
    // reaches Main's handler.
    if(!diagnostic){ContactLinks.Capture(args); try{ContactLinks.Register();}catch(Exception error) when(error is UnauthorizedAccessException or System.Security.SecurityException or IOException){StartupLog.Write("contact-link-registration-failed",error);}}
    // Diagnostic runs use a separate name, so a startup check is not treated as a second copy of a
    // normal instance.
    using var signal=new InstanceSignal(diagnostic?"Local\\ObroZo.Windows.StartupCheck":"Local\\ObroZo.Windows");
    if(!signal.IsPrimary){signal.NotifyPrimary();return;}
	    StartupLog.Write("primary-instance");
	    string playback=Path.Combine(Vault.Root,"Playback");
    // Only files whose name without extension parses as a 32-digit GUID (format "N") are deleted,
    // and files that are locked or denied are skipped.
    if(!diagnostic&&Directory.Exists(playback))foreach(string file in Directory.EnumerateFiles(playback))if(Guid.TryParseExact(Path.GetFileNameWithoutExtension(file),"N",out _))try{File.Delete(file);}catch(IOException){}catch(UnauthorizedAccessException){}
    // Setting Handled keeps WPF from tearing the process down, and Shutdown(1) then ends it with
    // exit code 1.
    var app=new System.Windows.Application{ShutdownMode=ShutdownMode.OnMainWindowClose}; app.DispatcherUnhandledException+=(_,unhandled)=>{StartupLog.Write("dispatcher-failed",unhandled.Exception); unhandled.Handled=true; if(!diagnostic)System.Windows.MessageBox.Show("Unexpected application error: "+unhandled.Exception.GetType().Name+"\nDiagnostics: "+StartupLog.FilePath,"ObroZo",MessageBoxButton.OK,MessageBoxImage.Error); app.Shutdown(1);};
    var window=new MainWindow(diagnostic); window.SourceInitialized+=(_,_)=>StartupLog.Write("window-source-initialized");
    // The flag makes only the first ContentRendered event write to the log.
    bool firstRender=true; window.ContentRendered+=(_,_)=>{if(firstRender){firstRender=false;StartupLog.Write("window-content-rendered");}};
    StartupLog.Write("main-window-constructed");
    // Shutdown is checked before queuing and again when the queued work runs, because shutdown may
    // start in between.
    signal.Listen(()=>{if(!app.Dispatcher.HasShutdownStarted)app.Dispatcher.BeginInvoke(()=>{if(!app.Dispatcher.HasShutdownStarted)window.RestoreWindow();});});
    app.Run(window);StartupLog.Write("application-exited");}}
