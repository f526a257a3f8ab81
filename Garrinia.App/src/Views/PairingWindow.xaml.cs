using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Garrinia.App.Services;
using Garrinia.App.ViewModels;
using Garrinia.Core.Server;

namespace Garrinia.App.Views;

/// <summary>
/// One pairing, either side: the code both screens show and this person's answer, raised once
/// through Decided. The side that started the pairing keeps the window for the outcome; the other
/// side's coordinator closes it quietly once the answer is in.
/// </summary>
public sealed partial class PairingWindow : Window
{
    public event Action<PairDecision>? Decided;

    public bool ReceiveWithoutAsking => ReceiveBox.IsChecked == true;

    // Set once Decided has been raised, or once it no longer may be (outcome shown, quiet close).
    private bool _decided;
    private bool _closed;

    private PairingWindow(string heading, string prompt, string platform, string code, bool receiveWithoutAsking)
    {
        InitializeComponent();

        Title = "Pair device";
        WindowHelper.ApplyBackdrop(this, Root, false);
        WindowHelper.UseCustomTitleBar(this, TitleBar, Root);
        WindowHelper.SetIcon(this);
        if (AppWindow.Presenter is OverlappedPresenter p) { p.IsMaximizable = false; p.IsMinimizable = false; p.IsResizable = false; }

        HeadingText.Text = heading;
        PromptText.Text = prompt;
        PlatformText.Text = Format.PlatformName(platform);
        CodeText.Text = code;
        ReceiveBox.IsChecked = receiveWithoutAsking;

        // Closing with the title bar's X is a Decline, unless the answer was already given.
        Closed += (_, _) =>
        {
            _closed = true;
            Decide(PairDecision.Declined);
        };
    }

    public static PairingWindow ForOutgoing(string name, string platform, string code, bool receiveWithoutAsking) =>
        new($"Add {name}?", $"Check that {name} shows the same code, then accept on both devices.",
            platform, code, receiveWithoutAsking);

    public static PairingWindow ForIncoming(string name, string platform, string code, bool receiveWithoutAsking, bool alreadyKnown) =>
        new(alreadyKnown ? $"{name} is already one of your devices — pair again?" : $"{name} wants to pair",
            $"Accept only if {name} shows the same code.", platform, code, receiveWithoutAsking);

    public void Present()
    {
        // A toast's "open" can arrive after the window is gone; a closed window can't be shown.
        if (_closed) return;
        WindowHelper.Resize(this, 420, 420);
        WindowHelper.CenterOnScreen(this);
        WindowHelper.BringToFront(this);
    }

    /// <summary>
    /// Replaces the question with the result and a Close button. An empty message (the pairing
    /// was cancelled here) has nothing to tell, so the window just closes.
    /// </summary>
    public void ShowOutcome(string message, bool success)
    {
        if (_closed) return;
        if (message.Length == 0)
        {
            CloseQuietly();
            return;
        }
        _decided = true;
        CodeText.Visibility = PromptText.Visibility = ReceiveBox.Visibility = DecisionButtons.Visibility = Visibility.Collapsed;
        OutcomeBar.Severity = success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        OutcomeBar.Message = message;
        OutcomeBar.IsOpen = true;
        CloseButton.Visibility = Visibility.Visible;
        WindowHelper.BringToFront(this);
    }

    public void CloseQuietly()
    {
        _decided = true;
        if (!_closed) Close();
    }

    private void Decide(PairDecision decision)
    {
        if (_decided) return;
        _decided = true;
        Decided?.Invoke(decision);
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        Decide(new PairDecision(true, ReceiveWithoutAsking));
        // The starting side now waits for the other device's answer, which ShowOutcome brings.
        DecisionButtons.Visibility = Visibility.Collapsed;
        ReceiveBox.IsEnabled = false;
        PromptText.Text = "Waiting for the other device…";
    }

    private void OnDeclineClick(object sender, RoutedEventArgs e)
    {
        Decide(PairDecision.Declined);
        if (!_closed) Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
