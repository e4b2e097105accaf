/*
 * WPF main window of a SIP softphone that switches between a sign-in/settings panel and a phone
 * panel with three views (dialer, messages, call history). It owns one SipService, the
 * call-history and SMS stores and the update service, and keeps a single AppSettings instance that
 * is loaded once and saved after sign-in, sign-out, Do Not Disturb and theme changes. SIP and
 * update events are handled by wrapping their UI work in Dispatcher calls, and each handler
 * redraws the affected controls from the service state. Closing the window only hides it, unless
 * _reallyClosing was set first by QuitForReal or the update restart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WelleTro.Models;
using WelleTro.Services;

namespace WelleTro;

public partial class MainWindow : Window
{
    /// <summary>
    /// The one SIP session the window drives; its State decides whether the keypad dials or sends
    /// DTMF, which call buttons are enabled and whether texting is allowed.
    /// </summary>
    private readonly SipService _sip = new();
    private readonly CallHistoryStore _history = new();
    private readonly SmsStore _sms = new();
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Loaded once at construction and changed in place by the handlers below; each change that
    /// must persist is followed by Save.
    /// </summary>
    private AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// OnClosing cancels the close and hides the window unless this is true; only QuitForReal and
    /// RestartUpdate_Click set it.
    /// </summary>
    private bool _reallyClosing;
    /// <summary>
    /// Passed to the update polling loop started in the constructor and cancelled in OnClosing when
    /// the window really closes.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>Which view is showing: dialing, messages, or call history, switched from
    /// the bottom navigation.</summary>
    private enum Screen { Phone, Sms, History }
    /// <summary>
    /// Read by TypingIntoAField and OnTextReceived, so ShowView sets it before doing anything else.
    /// </summary>
    private Screen _screen = Screen.Phone;

    public MainWindow()
    {
        // The saved theme is applied before InitializeComponent loads the XAML.
        ThemeService.Apply(_settings.Theme);

        InitializeComponent();
        // Runs after InitializeComponent because it fills the Keypad panel from the XAML and looks
        // up the "Key" style.
        BuildKeypad();
        UpdateThemeButton();

        PlatformBox.ItemsSource = VoicePlatform.All();
        PlatformBox.DisplayMemberPath = nameof(VoicePlatform.Name);
        // Selects the platform found by the saved key in the list that ItemsSource was just given.
        PlatformBox.SelectedItem = VoicePlatform.ByKey(_settings.PlatformKey);

        UsernameBox.Text = _settings.Username;
        PasswordBox.Password = _settings.Password;
        CustomHostBox.Text = _settings.CustomHost;
        CustomPortBox.Text = _settings.CustomPort.ToString();
        CustomTransportBox.Text = _settings.CustomTransport;
        CustomDomainBox.Text = _settings.CustomDomain;
        StartWithWindowsBox.IsChecked = _settings.StartWithWindows;
        DndButton.IsChecked = _settings.DoNotDisturb;

        // History and SMS stores are loaded and drawn before their events are subscribed and
        // before sign-in starts.
        _history.Load();
        RefreshHistory();

        _sms.Load();
        _sip.TextReceived += OnTextReceived;
        RefreshSmsBadge();

        // Subscribed before StartAsync below, so the first registration state changes reach the
        // status bar.
        _sip.StateChanged += OnSipState;
        _sip.IncomingCall += OnIncomingCall;
        _sip.CallEnded += OnCallEnded;

        // The banner appears once an update is ready to install. Touch the UI through Dispatcher.
        _updates.UpdateAvailable += () => Dispatcher.Invoke(ShowUpdateBanner);

        VersionMenuItem.Header = $"Version {_updates.CurrentVersion}";

        // Sign in straight away when credentials already exist.
        if (!string.IsNullOrWhiteSpace(_settings.Username) && !string.IsNullOrEmpty(_settings.Password))
        {
            ShowPhone();
            // A constructor cannot await, so registration starts on the thread pool and reports
            // back only through StateChanged.
            _ = Task.Run(() => _sip.StartAsync(_settings));
        }

        // Neither call is awaited; the polling loop ends when _shutdown is cancelled in OnClosing.
        _updates.CheckAsync();
        _updates.PollAsync(_shutdown.Token);
    }

    /// <summary>Called when a downloaded update is ready. Applying it means one quick
    /// restart, best done between calls.</summary>
    private void ShowUpdateBanner()
    {
        // An empty PendingVersion falls back to a message without a version number.
        UpdateVersionText.Text = string.IsNullOrEmpty(_updates.PendingVersion)
            ? "Restart when you are between calls."
            : $"Version {_updates.PendingVersion} is downloaded. Restart when you are between calls.";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>Restart now rather than waiting for the next normal exit. Asks first if
    /// a call is in progress instead of dropping it without warning.</summary>
    private void RestartUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The "is" pattern binds tighter than &&, so the confirmation box appears only while
        // ringing, in a call or on hold, and any answer except Yes cancels. When the state is
        // Registered, no box is shown and the restart goes ahead.
        if (_sip.State is PhoneState.InCall or PhoneState.OnHold or PhoneState.Ringing
            && MessageBox.Show("You are on a call. Restarting now will end it.\n\nRestart anyway?",
                "WelleTro", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Set before anything else so that if the window is closed during the restart, OnClosing
        // runs its full shutdown instead of hiding to the tray.
        _reallyClosing = true;
        _sip.Dispose();
        _updates.ApplyAndRestart();
    }

    private void Platform_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-platform selection leaves the hint and the custom panel as they are.
        if (PlatformBox.SelectedItem is not VoicePlatform platform) return;
        UsernameHint.Text = platform.UsernameHint;
        CustomPanel.Visibility = platform.IsCustom ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInError.Text = "";
        if (PlatformBox.SelectedItem is not VoicePlatform platform)
        {
            SignInError.Text = "Choose a platform.";
            return;
        }
        // The username is checked and trimmed, but the password is only required to be non-empty
        // and is stored exactly as typed.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || PasswordBox.Password.Length == 0)
        {
            SignInError.Text = "Username and password are both required.";
            return;
        }

        // These fields are copied into _settings before the custom-host check, so an early return
        // below leaves them changed in memory but not saved.
        _settings.PlatformKey = platform.Key;
        _settings.Username = UsernameBox.Text.Trim();
        _settings.Password = PasswordBox.Password;
        _settings.StartWithWindows = StartWithWindowsBox.IsChecked == true;

        if (platform.IsCustom)
        {
            if (string.IsNullOrWhiteSpace(CustomHostBox.Text))
            {
                SignInError.Text = "A SIP server is required for a custom provider.";
                return;
            }
            _settings.CustomHost = CustomHostBox.Text.Trim();
            // Text that does not parse as an int falls back to 5060; for example "abc" gives 5060
            // and "5080" gives 5080.
            _settings.CustomPort = int.TryParse(CustomPortBox.Text, out var port) ? port : 5060;
            // Uses the text of the selected ComboBoxItem and defaults to "udp" when nothing is
            // selected.
            _settings.CustomTransport = (CustomTransportBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "udp";
            _settings.CustomDomain = CustomDomainBox.Text.Trim();
        }

        // Settings are saved and the phone panel shown before registration runs; its outcome
        // arrives later through OnSipState, which also copies a failure detail into SignInError.
        _settings.Save();
        ShowPhone();
        await Task.Run(() => _sip.StartAsync(_settings));
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // The username and platform are kept and only the password is wiped, both in the saved
        // settings and in the box.
        _sip.Stop();
        _settings.Password = "";
        _settings.Save();
        PasswordBox.Password = "";
        PhonePanel.Visibility = Visibility.Collapsed;
        BottomNav.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
    }

    private void ShowPhone()
    {
        SignInPanel.Visibility = Visibility.Collapsed;
        PhonePanel.Visibility = Visibility.Visible;
        BottomNav.Visibility = Visibility.Visible;
        // Going through ShowView resets the view flags and the slide offsets, so the dialer is
        // what shows.
        ShowView(Screen.Phone);

        // Focus the number box so the person can type immediately.
        Dispatcher.BeginInvoke(new Action(() => NumberBox.Focus()));
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's context menu below it on an ordinary click; a button with no menu
        // does nothing.
        if (MenuButton.ContextMenu is null) return;
        MenuButton.ContextMenu.PlacementTarget = MenuButton;
        MenuButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        MenuButton.ContextMenu.IsOpen = true;
    }

    // ---------- Navigation - one window, three views ----------

    private void NavPhone_Click(object sender, RoutedEventArgs e) => ShowView(Screen.Phone);
    private void NavSms_Click(object sender, RoutedEventArgs e) => ShowView(Screen.Sms);
    private void NavHistory_Click(object sender, RoutedEventArgs e) => ShowView(Screen.History);

    private void ShowView(Screen screen)
    {
        // Set first because ShowConversationList, TypingIntoAField and OnTextReceived depend on
        // the current screen.
        _screen = screen;

        // One of the three is always checked - clicking the one already open just stays put.
        NavPhone.IsChecked = screen == Screen.Phone;
        NavSms.IsChecked = screen == Screen.Sms;
        NavHistory.IsChecked = screen == Screen.History;

        // Opening Messages always returns to the conversation list rather than the last open
        // thread, and History is reloaded each time.
        if (screen == Screen.Sms) ShowConversationList();
        if (screen == Screen.History) RefreshHistory();

        // ActualWidth is 0 before the first layout pass, so 420 is used as the slide distance
        // until the panel has a real width.
        double width = PhonePanel.ActualWidth > 0 ? PhonePanel.ActualWidth : 420;
        DialerView.Visibility = screen == Screen.Phone ? Visibility.Visible : Visibility.Collapsed;

        // The two drilled-in views (Messages, History) slide in from the right rather than
        // just appearing.
        if (screen == Screen.Sms)
        {
            SmsView.Visibility = Visibility.Visible;
            // Slides the view in from one panel width to the right to its resting place at 0.
            Slide(SmsSlide, width, 0);
        }
        else
        {
            SmsView.Visibility = Visibility.Collapsed;
            // A hidden view is parked one width to the right so that the next time it opens it
            // slides in from the edge.
            SmsSlide.X = width;
        }

        if (screen == Screen.History)
        {
            HistoryView.Visibility = Visibility.Visible;
            Slide(HistorySlide, width, 0);
        }
        else
        {
            HistoryView.Visibility = Visibility.Collapsed;
            HistorySlide.X = width;
        }

        if (screen == Screen.Phone)
            Dispatcher.BeginInvoke(new Action(() => NumberBox.Focus()));
    }

    // ---------- SIP events ----------

    private void OnSipState(PhoneState state, string detail)
    {
        // Invoke blocks the raising thread until the UI has been updated, so state changes are
        // applied in the order they are raised.
        Dispatcher.Invoke(() =>
        {
            (string text, Brush dot) = state switch
            {
                PhoneState.Registered => ("Ready", Res("Green")),
                PhoneState.Registering => ("Connecting", Res("Amber")),
                PhoneState.RegistrationFailed => ("Sign-in failed", Res("Danger")),
                PhoneState.Ringing => ("Ringing", Res("Cyan")),
                PhoneState.InCall => ("On a call", Res("Cyan")),
                PhoneState.OnHold => ("On hold", Res("Amber")),
                _ => ("Offline", Res("Muted"))
            };
            StatusText.Text = text;
            StatusDot.Fill = dot;

            var platform = VoicePlatform.ByKey(_settings.PlatformKey);
            // The identity line is cleared when the platform resolves the username to a blank auth
            // user.
            var identity = platform.ResolveAuthUser(_settings.Username);
            StatusIdentity.Text = string.IsNullOrWhiteSpace(identity)
                ? ""
                : $"{identity} · {platform.Name}";

            // While registering or after a failure, a non-blank detail from SIP replaces the
            // address line. Otherwise the line is blank with no username, shows the custom domain
            // (or the host when the domain is empty) for a custom platform, and otherwise shows
            // the platform's resolved domain.
            bool connecting = state is PhoneState.Registering or PhoneState.RegistrationFailed;
            string line = connecting && !string.IsNullOrWhiteSpace(detail)
                ? detail
                : string.IsNullOrWhiteSpace(_settings.Username)
                    ? ""
                    : platform.IsCustom
                        ? (string.IsNullOrWhiteSpace(_settings.CustomDomain) ? _settings.CustomHost : _settings.CustomDomain)
                        : platform.ResolveDomain(_settings.Username);
            StatusDetail.Text = line;

            // Null when nothing has subscribed to TrayState.
            TrayState?.Invoke(state);

            var inCall = state is PhoneState.InCall or PhoneState.OnHold;
            // Hang up also works while Ringing so that a ringing call can be ended; Mute, Hold and
            // Transfer need a call that is connected or held.
            HangupButton.IsEnabled = inCall || state == PhoneState.Ringing;
            MuteButton.IsEnabled = inCall;
            HoldButton.IsEnabled = inCall;
            TransferButton.IsEnabled = inCall;
            // Dialing is offered only while registered and idle, so a second call cannot be
            // started during a call.
            CallButton.IsEnabled = state == PhoneState.Registered;

            // The DTMF echo from the previous call is cleared once the line goes back to Idle or
            // Registered.
            if (state is PhoneState.Idle or PhoneState.Registered)
                DtmfEcho.Text = "";

            // Any state but Ringing hides the incoming-call panel; only OnIncomingCall shows it,
            // so an outgoing ring leaves it hidden.
            if (state != PhoneState.Ringing)
                IncomingPanel.Visibility = Visibility.Collapsed;

            // The Hold toggle is reset when the call ends so that it does not stay pressed for the
            // next call.
            if (!inCall) HoldButton.IsChecked = false;

            if (state == PhoneState.RegistrationFailed)
                SignInError.Text = detail;
        });
    }

    private void OnIncomingCall(string number, string name)
    {
        Dispatcher.Invoke(() =>
        {
            // A blank caller name shows just the number.
            IncomingFrom.Text = string.IsNullOrWhiteSpace(name) ? number : $"{name}  ({number})";
            IncomingPanel.Visibility = Visibility.Visible;
            // Restores a minimized window, and Show brings it back from the tray if it was hidden,
            // so the call can be answered.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        });
    }

    private void OnCallEnded(CallEvent call)
    {
        Dispatcher.Invoke(() =>
        {
            // Every ended call is added to history and the list is redrawn at once, even when
            // History is not the visible view.
            _history.Add(call);
            RefreshHistory();
            IncomingPanel.Visibility = Visibility.Collapsed;
        });
    }

    // ---------- Phone actions ----------

    private async void Answer_Click(object sender, RoutedEventArgs e)
    {
        await Task.Run(() => _sip.AnswerAsync());
    }

    private void Decline_Click(object sender, RoutedEventArgs e) => _sip.Reject();

    private async void Call_Click(object sender, RoutedEventArgs e)
    {
        var number = NumberBox.Text.Trim();
        // An empty or whitespace-only number is ignored without a message.
        if (number.Length == 0) return;
        await Task.Run(() => _sip.DialAsync(number));
    }

    private void Hangup_Click(object sender, RoutedEventArgs e)
    {
        // Ringing with the incoming panel visible means an inbound call, which is rejected;
        // anything else goes to Hangup on the thread pool without awaiting.
        if (_sip.State == PhoneState.Ringing && IncomingPanel.Visibility == Visibility.Visible)
        {
            _sip.Reject();
            return;
        }
        Task.Run(() => _sip.Hangup());
    }

    /// <summary>
    /// The toggle's checked state is the single source for mute; clicking sets the SIP flag to
    /// match it.
    /// </summary>
    private void Mute_Click(object sender, RoutedEventArgs e) => _sip.IsMuted = MuteButton.IsChecked == true;

    private void Hold_Click(object sender, RoutedEventArgs e)
    {
        // The toggle has already flipped when Click fires, so checked means "put on hold" and
        // unchecked means "resume".
        if (HoldButton.IsChecked == true) _sip.Hold();
        else _sip.Resume();
    }

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        // The transfer target is taken from the dialer's number box, so the number must be typed
        // there before Transfer is pressed.
        var target = NumberBox.Text.Trim();
        if (target.Length == 0)
        {
            MessageBox.Show("Type the number to transfer to, then press Transfer.",
                "WelleTro", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await Task.Run(() => _sip.TransferAsync(target));
    }

    private void Dnd_Click(object sender, RoutedEventArgs e)
    {
        _sip.DoNotDisturb = DndButton.IsChecked == true;
        // The saved value is read back from _sip after it is set, so settings store whatever the
        // SIP service accepted.
        _settings.DoNotDisturb = _sip.DoNotDisturb;
        _settings.Save();
    }

    private void Number_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Call_Click(sender, e);
    }

    // ---------- Keypad ----------

    private void BuildKeypad()
    {
        // The digits and letters arrays are indexed together and must both keep twelve entries in
        // keypad order; an empty letter string adds no second line.
        string[] digits = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#"];
        // Real phone keypads show the letters under 2-9 - it matters when the person on the
        // other end dictates a callback number or extension.
        string[] letters = ["", "ABC", "DEF", "GHI", "JKL", "MNO", "PQRS", "TUV", "WXYZ", "", "+", ""];
        for (int i = 0; i < digits.Length; i++)
        {
            var digit = digits[i];
            var sub = letters[i];
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = digit, FontSize = 19, HorizontalAlignment = HorizontalAlignment.Center });
            if (sub.Length > 0)
                panel.Children.Add(new TextBlock { Text = sub, FontSize = 9, Opacity = 0.55, HorizontalAlignment = HorizontalAlignment.Center });

            var button = new Button { Content = panel, Style = (Style)FindResource("Key") };
            // digit is declared inside the loop, so each button's handler captures its own key.
            button.Click += (_, _) =>
            {
                // While on a call, the keypad sends DTMF (menu navigation).
                if (_sip.State is PhoneState.InCall or PhoneState.OnHold)
                {
                    // Not awaited; digit[0] is the single key character sent as a tone.
                    _sip.SendDtmfAsync(digit[0]);
                    // The echo restarts from the new key once it is longer than 18 characters; for
                    // example, at 19 characters pressing 5 leaves just "5".
                    DtmfEcho.Text = DtmfEcho.Text.Length > 18 ? digit : DtmfEcho.Text + digit;
                    return;
                }
                // Outside a call the key is appended to the number and the caret moved to the end.
                NumberBox.Text += digit;
                NumberBox.CaretIndex = NumberBox.Text.Length;
            };
            Keypad.Children.Add(button);
        }
    }

    /// <summary>Typing digits, '*', '#' or '+' on the phone screen dials them (or sends DTMF
    /// during a call) when no other text field has focus.</summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        base.OnPreviewTextInput(e);
        // Ignored while the sign-in/settings panel is showing, and for empty input.
        if (PhonePanel.Visibility != Visibility.Visible || e.Text.Length == 0) return;
        if (TypingIntoAField()) return;

        var c = e.Text[0];
        // Letters and other characters pass through untouched to whatever control has focus.
        if (!(char.IsDigit(c) || c == '*' || c == '#' || c == '+')) return;

        // During a call or hold, typed keys always become DTMF, even when the number box has
        // focus.
        if (_sip.State is PhoneState.InCall or PhoneState.OnHold)
        {
            _sip.SendDtmfAsync(c);
            DtmfEcho.Text = DtmfEcho.Text.Length > 18 ? c.ToString() : DtmfEcho.Text + c;
        }
        else if (!NumberBox.IsKeyboardFocused)
        {
            NumberBox.Text += c;
            NumberBox.CaretIndex = NumberBox.Text.Length;
        }
        else
        {
            return;
        }
        // Marked handled only after the character was sent or appended, which stops it reaching
        // the focused control a second time.
        e.Handled = true;
    }

    /// <summary>Keyboard shortcuts while on the phone screen. Enter dials or answers,
    /// Escape declines or hangs up; on the other tabs Escape goes back to the dialer.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (PhonePanel.Visibility != Visibility.Visible) return;
        // TypingIntoAField is true on any screen except the dialer, so there only Escape is
        // handled, returning to the dialer; the shortcuts below apply only on the dialer.
        if (TypingIntoAField())
        {
            if (e.Key == Key.Escape && _screen != Screen.Phone)
            {
                ShowView(Screen.Phone);
                e.Handled = true;
            }
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                // Enter prefers answering a visible incoming call, then dials if the call button
                // is enabled; it is marked handled even when it does neither.
                if (IncomingPanel.Visibility == Visibility.Visible)
                    Answer_Click(this, e);
                else if (CallButton.IsEnabled)
                    Call_Click(this, e);
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape declines a visible incoming call first, otherwise hangs up when hanging
                // up is enabled.
                if (IncomingPanel.Visibility == Visibility.Visible)
                    Decline_Click(this, e);
                else if (HangupButton.IsEnabled)
                    Hangup_Click(this, e);
                e.Handled = true;
                break;
            case Key.Back:
                // Backspace deletes the last character - unless focus is on the number
                // field itself (then it edits normally) or a call is live.
                if (!NumberBox.IsKeyboardFocused && NumberBox.Text.Length > 0
                    && _sip.State is not PhoneState.InCall and not PhoneState.OnHold)
                {
                    // [..^1] drops the last character; the Length > 0 check above keeps it from
                    // running on an empty string.
                    NumberBox.Text = NumberBox.Text[..^1];
                    NumberBox.CaretIndex = NumberBox.Text.Length;
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>True when keystrokes belong to a text field other than the number box, or
    /// when the dialer is not the view showing.</summary>
    private bool TypingIntoAField() => _screen != Screen.Phone || Keyboard.FocusedElement
        is TextBox { } tb && tb != NumberBox || Keyboard.FocusedElement is PasswordBox;

    private static void Slide(TranslateTransform transform, double from, double to, Action? then = null)
    {
        // 180 ms ease-out on X; starting a new animation on X replaces one already running on that
        // transform.
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // The optional callback runs when the animation completes.
        if (then is not null) animation.Completed += (_, _) => then();
        transform.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    // ---------- Messaging ----------

    /// <summary>The conversation currently open, or null when on the threads list.</summary>
    private string? _openThread;

    private void ShowConversationList()
    {
        // Clearing the open thread makes OnTextReceived refresh the list instead of a thread, and
        // makes SmsSend_Click read the recipient from SmsToBox.
        _openThread = null;
        SmsTitle.Text = "Messages";
        SmsBackButton.Visibility = Visibility.Collapsed;
        SmsNewButton.Visibility = Visibility.Visible;
        SmsListView.Visibility = Visibility.Visible;
        SmsThreadView.Visibility = Visibility.Collapsed;
        SmsCompose.Visibility = Visibility.Collapsed;
        SmsStatus.Text = "";

        var conversations = _sms.Conversations;
        // Setting ItemsSource to null first makes the list redraw even when Conversations returns
        // the same collection instance.
        ConversationList.ItemsSource = null;
        ConversationList.ItemsSource = conversations;
        SmsEmpty.Visibility = conversations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshSmsBadge();
    }

    private void Conversation_Selected(object sender, SelectionChangedEventArgs e)
    {
        // Rebinding the list can raise this with no selection, which the type test ignores.
        if (ConversationList.SelectedItem is SmsConversation conv) OpenThread(conv.Peer);
    }

    private void OpenThread(string peer)
    {
        _openThread = peer;
        // Marked read before RefreshSmsBadge below, so opening a thread removes its count from the
        // badge.
        _sms.MarkRead(peer);
        SmsTitle.Text = peer;
        SmsBackButton.Visibility = Visibility.Visible;
        SmsNewButton.Visibility = Visibility.Collapsed;
        SmsListView.Visibility = Visibility.Collapsed;
        SmsThreadView.Visibility = Visibility.Visible;
        SmsCompose.Visibility = Visibility.Visible;
        // The recipient box is hidden because the open thread already names the peer.
        SmsToBox.Visibility = Visibility.Collapsed;
        SmsStatus.Text = "";
        RenderThread();
        RefreshSmsBadge();
        SmsBodyBox.Focus();
    }

    private void RenderThread()
    {
        if (_openThread is null) return;
        var conv = _sms.Get(_openThread);
        // A peer with no stored conversation renders as an empty thread; inbound messages are
        // aligned left and sent ones right.
        ThreadList.ItemsSource = (conv?.Messages ?? new List<SmsMessage>())
            .Select(m => new
            {
                Body = m.Body,
                Time = m.Time,
                Align = m.Inbound ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            })
            .ToList();
        // Scrolls so the newest message is visible.
        ThreadScroller.ScrollToEnd();
    }

    private void SmsBack_Click(object sender, RoutedEventArgs e) => ShowConversationList();

    private void SmsNew_Click(object sender, RoutedEventArgs e)
    {
        // With no open thread, SmsSend_Click takes the recipient from SmsToBox.
        _openThread = null;
        SmsTitle.Text = "New message";
        SmsBackButton.Visibility = Visibility.Visible;
        SmsNewButton.Visibility = Visibility.Collapsed;
        SmsListView.Visibility = Visibility.Collapsed;
        SmsThreadView.Visibility = Visibility.Collapsed;
        SmsCompose.Visibility = Visibility.Visible;
        SmsToBox.Visibility = Visibility.Visible;
        SmsToBox.Text = "";
        SmsBodyBox.Text = "";
        SmsStatus.Text = "";
        SmsToBox.Focus();
    }

    /// <summary>Enter sends - matches the call button's behavior.</summary>
    private void SmsBody_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter sends the message instead of adding a new line.
        SmsSend_Click(sender, e);
        e.Handled = true;
    }

    private async void SmsSend_Click(object sender, RoutedEventArgs e)
    {
        // An open thread's peer wins over the To box; whitespace-only input counts as empty.
        var peer = (_openThread ?? SmsToBox.Text).Trim();
        var body = SmsBodyBox.Text.Trim();
        if (peer.Length == 0) { SmsStatus.Text = "Who is it going to?"; return; }
        // An empty body is ignored with no status message.
        if (body.Length == 0) return;

        // Only Idle and RegistrationFailed block sending; other states, Registering included, are
        // allowed to try.
        if (_sip.State is PhoneState.Idle or PhoneState.RegistrationFailed)
        {
            SmsStatus.Text = "Not connected - messages need a registered line.";
            return;
        }

        SmsBodyBox.Text = "";
        SmsStatus.Text = "";
        // The outbound message is stored with status "sending" and the thread opened before the
        // network send, so it shows at once and stays in the thread if the send fails.
        _sms.Add(new SmsMessage(peer, false, body, DateTimeOffset.Now, "sending"));
        _openThread = peer;
        OpenThread(peer);

        // Runs on the thread pool; only a false result is reported, as a status line under the
        // thread.
        var ok = await Task.Run(() => _sip.SendTextAsync(peer, body));
        if (!ok) SmsStatus.Text = "Could not send. The platform may not have texting enabled for this line.";
    }

    private void OnTextReceived(string from, string body)
    {
        Dispatcher.Invoke(() =>
        {
            _sms.Add(new SmsMessage(from, true, body, DateTimeOffset.Now, "received"));
            // Show it in place if that thread is already open, otherwise leave it unread
            // and just let the badge ping.
            if (_screen == Screen.Sms && _openThread == from) OpenThread(from);
            else if (_screen == Screen.Sms) ShowConversationList();
            else RefreshSmsBadge();

            // Show is called only when the window is minimized and no call is in progress.
            if (WindowState == WindowState.Minimized && _sip.State != PhoneState.InCall) Show();
        });
    }

    private void RefreshSmsBadge()
    {
        var unread = _sms.TotalUnread;
        SmsBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The count is capped for display: 120 unread shows "99+", and 0 hides the badge.
        SmsBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
    }

    // ---------- History ----------

    private void RefreshHistory()
    {
        // Clear ItemsSource first so a fresh calls list always lands on screen.
        HistoryList.ItemsSource = null;
        // Re-set after the null assignment so the list redraws even when Entries is the same
        // instance.
        HistoryList.ItemsSource = _history.Entries;
        HistoryEmpty.Visibility = _history.Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // An empty history returns without asking; anything but OK in the dialog leaves the
        // history as it is.
        if (_history.Entries.Count == 0) return;
        if (MessageBox.Show("Clear the call history on this computer?", "WelleTro",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        _history.Clear();
        RefreshHistory();
    }

    private void History_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click a row to put that number back in the dialer.
        if (HistoryList.SelectedItem is not HistoryEntry entry) return;
        // Entries with a blank number are ignored instead of clearing the dialer.
        if (string.IsNullOrWhiteSpace(entry.Number)) return;
        NumberBox.Text = entry.Number;
        // Switching views afterwards focuses the number box with the recalled number ready to
        // dial.
        ShowView(Screen.Phone);
    }

    // ---------- Settings ----------

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Toggle returns the theme to switch to; it is applied, saved, and then the menu label is
        // redrawn from ThemeService.Current.
        var next = ThemeService.Toggle();
        ThemeService.Apply(next);
        _settings.Theme = next;
        _settings.Save();
        UpdateThemeButton();
    }

    private void UpdateThemeButton()
    {
        // Offers the opposite of the current theme, not a generic "switch" - so the
        // menu always names what it will actually change things to.
        ThemeMenuItem.Header = ThemeService.Current == "dark" ? "Light mode" : "Dark mode";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Settings reuse the sign-in panel, so the same fields edit the saved settings.
        PhonePanel.Visibility = Visibility.Collapsed;
        BottomNav.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
        // The close button appears only when a username is saved, since without one there is no
        // signed-in phone screen to go back to.
        CloseSettingsButton.Visibility = string.IsNullOrWhiteSpace(_settings.Username) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CloseSettings_Click(object sender, RoutedEventArgs e)
    {
        // Closing settings discards nothing typed into the boxes but does not save or re-register
        // either; only Sign in does that.
        SignInError.Text = "";
        ShowPhone();
    }

    // ---------- Window behavior ----------

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Close to tray rather than exiting, so an inbound call is never missed.
        if (!_reallyClosing)
        {
            // Cancelling the close and hiding keeps the SIP session running in the background.
            e.Cancel = true;
            Hide();
            return;
        }

        // The shutdown order is: stop update polling, apply any downloaded update, dispose the SIP
        // session, then let the close proceed.
        _shutdown.Cancel();
        // Apply a downloaded update on the way out.
        _updates.ApplyOnExit();
        _sip.Dispose();
        base.OnClosing(e);
    }

    /// <summary>Quit the application fully (from the tray menu).</summary>
    public void QuitForReal()
    {
        // Set before Close so that OnClosing does not cancel and hide; Shutdown then ends the
        // application.
        _reallyClosing = true;
        Close();
        Application.Current.Shutdown();
    }

    /// <summary>Mirrors SIP state so the tray icon can change appearance.</summary>
    public event Action<PhoneState>? TrayState;

    /// <summary>
    /// FindResource throws when the key is not found, and the cast fails if the resource is not a
    /// Brush.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);
}
