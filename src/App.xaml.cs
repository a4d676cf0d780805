/*
 * Starts the desktop app as a single instance per mutex name, with a main window, tray icon and
 * mini chat window, or runs a headless chat self-test when given the --chat-test argument. The
 * normal path takes the named mutex, installs a dispatcher error handler, builds the windows and
 * may start a loopback development chat server and client. The self-test runs two server lifetimes
 * on one database file and records PASS or FAIL in a temp log and the exit code. Log writes
 * timestamped lines to a startup log under local application data.
 */
using System.Diagnostics; using System.Text.Json; using System.Threading; using System.Windows;
namespace Evtavel.CommandCenter;
public partial class App:Application{
 static Mutex? _mutex; TrayService? _tray; MiniChatWindow? _miniChat; internal UserConfiguration Configuration{get;}=UserConfiguration.Load();
 internal DevelopmentChatServer? DevChatServer{get;private set;} internal DevelopmentChatClient? DevChatClient{get;private set;}
 internal bool IsExitRequested{get;private set;}
 protected override void OnStartup(StartupEventArgs e){Log("OnStartup entered");
  // Test mode skips the mutex and windows, so it can run beside a normal instance;
  // RunChatTestAsync ends with Shutdown.
  if(e.Args.Any(a=>a.Equals("--chat-test",StringComparison.OrdinalIgnoreCase))){base.OnStartup(e);_=RunChatTestAsync();return;}
  // Setting EVTAVEL_DEV_CHAT to 1 switches the mutex name, so a development instance and a normal
  // one can run together. A second instance with the same name finds the mutex already created and
  // shuts down. The static field keeps the mutex for the process lifetime.
  try{string name=Environment.GetEnvironmentVariable("EVTAVEL_DEV_CHAT")=="1"?"Local\\EVTAVEL.CommandCenter.Dev":"Local\\EVTAVEL.CommandCenter";_mutex=new Mutex(true,name,out var created);Log("Mutex created="+created);if(!created){Shutdown();return;}base.OnStartup(e);}
  catch(Exception ex){Log("Early startup failure: "+ex);MessageBox.Show(ex.ToString(),"EVTAVEL startup failure",MessageBoxButton.OK,MessageBoxImage.Error);Shutdown();return;}
  // Marking the exception handled keeps the app running after the message box is shown.
  Current.DispatcherUnhandledException+=(_,args)=>{Log("Dispatcher exception: "+args.Exception);MessageBox.Show(args.Exception.ToString(),"EVTAVEL MiNiCHAT startup error",MessageBoxButton.OK,MessageBoxImage.Error);args.Handled=true;};
  var w=new MainWindow();MainWindow=w;_tray=new TrayService(w);
  if(Environment.GetEnvironmentVariable("EVTAVEL_DEV_CHAT")=="1"){_=StartDevelopmentChatAsync();}
  w.Show();ShowMiniChat(true);w.Closed+=(_,_)=>_tray.Dispose();}
 /// <summary>
 /// Clearing _miniChat on Closed makes the next call build a new window. Setting Topmost true then
 /// back to MiniChatPinned brings the window to the front and leaves it on top only when pinned. With force true, a
 /// stored MiniChatClosed flag is left unchanged.
 /// </summary>
 internal void ExitApplication(){IsExitRequested=true;Shutdown();} internal void ShowMiniChat(bool force=false){try{Log($"ShowMiniChat requested; existing={_miniChat is not null}; pinned={Configuration.MiniChatPinned}; closed={Configuration.MiniChatClosed}");if(!force&&Configuration.MiniChatClosed){Configuration.MiniChatClosed=false;}if(_miniChat is null){_miniChat=new MiniChatWindow(Configuration);_miniChat.Closed+=(_,_)=>{Log("MiNiCHAT Closed event");_miniChat=null;};}if(!_miniChat.IsVisible){_miniChat.Show();}_miniChat.WindowState=WindowState.Normal;_miniChat.ShowInTaskbar=true;_miniChat.Activate();_miniChat.Topmost=true;_miniChat.Topmost=Configuration.MiniChatPinned;Log($"MiNiCHAT visible={_miniChat.IsVisible}, visibility={_miniChat.Visibility}, left={_miniChat.Left}, top={_miniChat.Top}");}catch(Exception ex){Log("MiNiCHAT creation failed: "+ex);MessageBox.Show(ex.ToString(),"EVTAVEL MiNiCHAT startup error",MessageBoxButton.OK,MessageBoxImage.Error);}}internal void HideMiniChat(){_miniChat?.Hide();}
 /// <summary>
 /// The O format writes a round-trip ISO 8601 timestamp; the directory is created on every call so
 /// the first write cannot fail for a missing folder.
 /// </summary>
 internal static void Log(string message){var path=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EVTAVEL","CommandCenter","startup.log");System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);System.IO.File.AppendAllText(path,$"{DateTime.Now:O} {message}{Environment.NewLine}");}
 /// <summary>
 /// Failures are only logged, so the app continues without development chat.
 /// </summary>
 async Task StartDevelopmentChatAsync(){try{DevChatServer=new(null);await DevChatServer.StartAsync();DevChatClient=new("dev-a");await DevChatClient.ConnectAsync(DevChatServer.Uri);Log("Development chat connected on loopback");}catch(Exception ex){Log("Development chat unavailable: "+ex.Message);}}
 /// <summary>
 /// Deleting the database first makes the later history check depend only on messages sent in this
 /// run.
 /// </summary>
 async Task RunChatTestAsync(){try{var db=Path.Combine(Path.GetTempPath(),"evtavel-chat-integration-4206.db");if(File.Exists(db))File.Delete(db);
  await using(var server=new DevelopmentChatServer(db)){await server.StartAsync();await using var a=new DevelopmentChatClient("dev-a");await using var b=new DevelopmentChatClient("dev-b");
   await a.ConnectAsync(server.Uri);await b.ConnectAsync(server.Uri);await Task.Delay(250);
   await a.SendAsync("global-a");await WaitForAsync(b,"global-a");await b.SendAsync("reply-b");await WaitForAsync(a,"reply-b");
   await a.SendAsync("private-a","dev-b");await WaitForAsync(b,"private-a");if(!b.Received.Any(x=>x.Text=="private-a"&&x.To=="dev-b"))throw new InvalidOperationException("private delivery missing");
   // Expects the server to answer an important-priority message from dev-a with an error packet.
   await a.SendAsync("important-denied",null,"important");await Task.Delay(150);if(!a.Received.Any(x=>x.Type=="error"))throw new InvalidOperationException("privileged authorization missing");
   // Six quick messages must trigger an error whose text contains rate.
   for(int i=0;i<6;i++)await a.SendAsync("spam-"+i);await Task.Delay(250);if(!a.Received.Any(x=>x.Type=="error"&&x.Text.Contains("rate")))throw new InvalidOperationException("rate limit missing");
  }
  // A new server over the same file and a new client dev-c must still receive global-a, showing
  // history survived the restart.
  await using(var server=new DevelopmentChatServer(db)){await server.StartAsync();await using var c=new DevelopmentChatClient("dev-c");await c.ConnectAsync(server.Uri);await WaitForAsync(c,"global-a");}
  File.AppendAllText(Path.Combine(Path.GetTempPath(),"evtavel-chat-4206-test.log"),"PASS global/private/history/rate-limit/authorization"+Environment.NewLine);Environment.ExitCode=0;}
  catch(Exception ex){File.AppendAllText(Path.Combine(Path.GetTempPath(),"evtavel-chat-4206-test.log"),"FAIL "+ex+Environment.NewLine);Environment.ExitCode=1;}
  finally{Shutdown();}}
 /// <summary>
 /// Polls 40 times at 50 ms, about two seconds, then throws TimeoutException carrying the awaited
 /// text.
 /// </summary>
 static async Task WaitForAsync(DevelopmentChatClient client,string text){for(int i=0;i<40;i++){if(client.Received.Any(p=>p.Text==text))return;await Task.Delay(50);}throw new TimeoutException(text);}
}
/// <summary>
/// Type distinguishes ordinary packets from error packets, and To carries the recipient for private
/// messages.
/// </summary>
internal sealed record ChatPacket(string Type,string? Id,string? From,string? To,string? Text,string? Priority,long UnixMs);
