using System.Windows;
using System.Windows.Controls;

namespace Braneto.Desktop;

/// <summary>
/// The startup update check's window, as <see cref="StartupUpdateGate"/> drives it: the step's line and note, a bar for
/// its percentage or its work, and Not now while the update may be put off. It opens with the first step it is shown.
/// </summary>
internal sealed class StartupUpdateWindow : Window, IStartupUpdateView
{
    private readonly TextBlock _line = new() { FontSize = 14 };
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly ProgressBar _bar = new() { Height = 6, Maximum = 100 };
    private readonly Button _notNow = new() { Content = "Not now", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 2, 12, 2) };

    public event Action? NotNow;

    public StartupUpdateWindow()
    {
        Title = "Braneto";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _notNow.Click += (_, _) => NotNow?.Invoke();
        Content = new StackPanel { Margin = new Thickness(16), Children = { _line, _note, _bar, _notNow } };
    }

    /// <summary>Shows the step, from any thread.</summary>
    public void Show(UpdateGateStep step) => Dispatcher.InvokeAsync(() =>
    {
        _line.Text = step.Line;
        _note.Text = step.Note ?? "";
        _bar.Value = step.Percent ?? 0;
        _bar.IsIndeterminate = step.Busy;
        _bar.Visibility = step.Busy || step.Percent is not null ? Visibility.Visible : Visibility.Collapsed;
        _notNow.Visibility = step.CanPutOff ? Visibility.Visible : Visibility.Collapsed;
        if (!IsVisible) Show();
    });
}
