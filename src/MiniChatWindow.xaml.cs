/*
 * Builds the chat window from the saved settings (accent, pin and last position), then fills its
 * list with the packets the development chat client has already received and with each new one it
 * raises afterwards, showing each packet Id only once. Sending goes through the client, while
 * pinning, moving, closing and registering write back to UserConfiguration and save it.
 * Registration stores the returned identity, and ShowIdentity then updates the header and hides
 * the registration panel. With no client, the window only shows a hint in Status and Send does
 * nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace Evtavel.CommandCenter;

/// <summary>
/// MiNiCHAT: lists and sends the development chat packets of App.DevChatClient, registers with the
/// identity service when a production URL is set, and keeps its pin and place in the settings.
/// </summary>
public partial class MiniChatWindow : Window
{
    private readonly UserConfiguration _configuration;
    /// <summary>
    /// Read once at construction; when App has no client, every chat path below returns early on
    /// null.
    /// </summary>
    private readonly DevelopmentChatClient? _client = ((App)Application.Current).DevChatClient;
    /// <summary>
    /// Holds the Ids already listed, so a packet found both in the Received snapshot and through
    /// the event is added once.
    /// </summary>
    private readonly HashSet<string> _shown = new();

    public MiniChatWindow(UserConfiguration configuration)
    {
        InitializeComponent();
        _configuration = configuration;
        // Accent is a colour string that BrushConverter parses, such as the default "Cyan".
        Header.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFromString(configuration.Accent)!;
        Topmost = configuration.MiniChatPinned;
        Pin.IsChecked = configuration.MiniChatPinned;
        if (configuration.MiniChatLeft is double left && configuration.MiniChatTop is double top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        // Every move saves the settings, so the next window opens where this one was left.
        LocationChanged += (_, _) => { _configuration.MiniChatLeft = Left; _configuration.MiniChatTop = Top; _configuration.Save(); };
        ShowIdentity();

        // The client raises MessageReceived on its receive loop; subscribing before reading the
        // snapshot and skipping known Ids shows each packet once.
        if (_client is null) Status.Text = "Development chat is off (start with EVTAVEL_DEV_CHAT=1).";
        else { _client.MessageReceived += OnPacket; foreach (ChatPacket packet in _client.Received) Add(packet); }
        Closed += (_, _) =>
        {
            // Unsubscribing stops the client from calling back into a closed window.
            if (_client is not null) _client.MessageReceived -= OnPacket;
            _configuration.MiniChatClosed = true;
            _configuration.Save();
        };
    }

    /// <summary>
    /// The event arrives off the UI thread, so Add is queued on the dispatcher instead of touching
    /// Messages directly.
    /// </summary>
    private void OnPacket(ChatPacket packet) => Dispatcher.InvokeAsync(() => Add(packet));

    private void Add(ChatPacket p)
    {
        // A packet without an Id is dropped, and HashSet.Add returns false for an Id already
        // shown.
        if (p.Id is null || !_shown.Add(p.Id)) return;
        string time = DateTimeOffset.FromUnixTimeMilliseconds(p.UnixMs).ToLocalTime().ToString("HH:mm");
        // For example, a packet from dev-a to dev-b with priority important at 14:05 reads "14:05
        // dev-a → dev-b (private) [important]: hi". Presence and error packets show only the time
        // and the text.
        Messages.Items.Add(p.Type switch
        {
            "presence" => $"{time} · {p.Text}",
            "error" => $"{time} error: {p.Text}",
            _ => $"{time} {p.From}{(p.To is null ? "" : " → " + p.To + " (private)")}{(p.Priority is "normal" ? "" : " [" + p.Priority + "]")}: {p.Text}"
        });
        // Items cannot be empty here, because a line was just added.
        Messages.ScrollIntoView(Messages.Items[^1]);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null || string.IsNullOrWhiteSpace(Input.Text)) return;
        // Input is cleared only after SendAsync completes, so a failed send keeps the text for
        // another try.
        try { await _client.SendAsync(Input.Text); Input.Clear(); Status.Text = ""; }
        catch (Exception ex) { Status.Text = "Send failed: " + ex.Message; }
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        // One assignment sets both Topmost and the stored flag; a null IsChecked counts as
        // unpinned.
        _configuration.MiniChatPinned = Topmost = Pin.IsChecked == true;
        _configuration.Save();
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The panel holding this button is visible only when ProductionChatBaseUrl is not
            // blank. Any failure, including one from the client constructor, is shown in Status.
            RegistrationResponse r = await new EvtavelIdentityClient(_configuration.ProductionChatBaseUrl!).RegisterAsync(NicknameBox.Text);
            (_configuration.EvtavelId, _configuration.Nickname, _configuration.SessionCredential) = (r.EvtavelId, r.Nickname, r.SessionCredential);
            // The id, nickname and credential are saved together in one write.
            _configuration.Save();
            Status.Text = "";
            ShowIdentity();
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    private void ShowIdentity()
    {
        Header.Text = _configuration.Nickname is { } nickname ? "MiNiCHAT · " + nickname : "MiNiCHAT";
        // The panel collapses once EvtavelId is set, so a successful registration hides it.
        Registration.Visibility = !string.IsNullOrWhiteSpace(_configuration.ProductionChatBaseUrl) && _configuration.EvtavelId is null ? Visibility.Visible : Visibility.Collapsed;
    }
}
