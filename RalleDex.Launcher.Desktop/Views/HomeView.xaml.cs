/*
 * Builds the home title from the view model's ServerName, one TextBlock per character, and
 * animates it. After each random 2–5 s pause the timer lifts a random letter, flips its colour and
 * drops it back into place. The title is rebuilt whenever DataContext changes. The timer runs only
 * while the view is visible, has letters and system animations are enabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RalleDex.Launcher.Desktop.ViewModels;

namespace RalleDex.Launcher.Desktop.Views;

public partial class HomeView : UserControl
{
    readonly List<TextBlock> _letters = [];

    // Ogni tick, dopo una pausa casuale, fa uscire e rientrare una lettera a caso
    // del titolo cambiandone il colore.
    readonly DispatcherTimer _timer = new();

    public HomeView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => BuildTitle();
        IsVisibleChanged += (_, _) => UpdateTimer();
        _timer.Tick += (_, _) => SwapRandomLetter();
    }

    void BuildTitle()
    {
        TitleLetters.Children.Clear();
        _letters.Clear();
        // Without a MainViewModel the title stays empty and UpdateTimer stops the timer.
        if (DataContext is not MainViewModel vm) { UpdateTimer(); return; }
        foreach (char c in vm.ServerName)
        {
            // Each letter gets its own TranslateTransform, which SwapRandomLetter animates.
            var glyph = new TextBlock
            {
                Text = c.ToString(),
                Style = (Style)FindResource("Display"),
                FontSize = 116,
                RenderTransform = new TranslateTransform()
            };
            TitleLetters.Children.Add(glyph);
            _letters.Add(glyph);
        }
        UpdateTimer();
    }

    void UpdateTimer()
    {
        if (IsVisible && _letters.Count > 0 && SystemParameters.ClientAreaAnimation)
        {
            // Only a stopped timer gets a new interval, so repeated visibility events don't
            // restart a pending pause.
            if (!_timer.IsEnabled) { _timer.Interval = NextPause(); _timer.Start(); }
        }
        else
        {
            _timer.Stop();
        }
    }

    // Pausa casuale fra 2 e 5 secondi.
    static TimeSpan NextPause() => TimeSpan.FromSeconds(2 + Random.Shared.NextDouble() * 3);

    void SwapRandomLetter()
    {
        // A fresh pause is set on every tick, even when a minimised window or disabled animations
        // skip the swap.
        _timer.Interval = NextPause();
        if (Window.GetWindow(this) is { WindowState: WindowState.Minimized } ||
            !SystemParameters.ClientAreaAnimation) return;
        var letter = _letters[Random.Shared.Next(_letters.Count)];
        var move = (TranslateTransform)letter.RenderTransform;
        double height = TitleLetters.ActualHeight;
        var up = new DoubleAnimation(0, -height, TimeSpan.FromSeconds(0.35))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        up.Completed += (_, _) =>
        {
            // Tag holds the colour state. Null or false counts as not red, so a letter's first
            // swap turns it SalmonBrush and the next one back to TextBrush.
            bool rosso = letter.Tag is true;
            letter.Tag = !rosso;
            letter.Foreground = (Brush)FindResource(rosso ? "TextBrush" : "SalmonBrush");
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(height, 0,
                TimeSpan.FromSeconds(0.5))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        };
        move.BeginAnimation(TranslateTransform.YProperty, up);
    }
}
