/*
 * Shows the launcher's startup animation: ShowMark picks the mark bitmap closest to the screen's
 * DPI. Start runs a DispatcherTimer that types "Loading" one letter per tick and then cycles
 * trailing dots, while an opacity key-frame animation blinks the caret. Stop halts both. The timer
 * ticks on the dispatcher thread, so Type can set UI text directly. Each Start call adds another
 * Tick handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Braneto.Desktop;

/// <summary>The wordmark, then the terminal caret beside a typed "Loading" -- the
/// launcher's sign of life until the window opens.</summary>
internal sealed class StartupLoader
{
    static readonly int[] MarkSizes = { 48, 60, 72, 84, 96 };          // sizes the WPF resource carries
    static readonly TimeSpan LetterDelay = TimeSpan.FromMilliseconds(85);
    static readonly TimeSpan WordPause = TimeSpan.FromMilliseconds(320);
    static readonly TimeSpan BlinkCycle = TimeSpan.FromSeconds(1.1);
    static readonly TimeSpan BlinkOff = TimeSpan.FromSeconds(0.55);
    const string Word = "Loading";
    const int MaxDots = 3;
    const int MarkSize = 48;

    readonly Image _mark;
    readonly TextBlock _text;
    readonly Rectangle _caret;
    readonly System.Windows.Threading.DispatcherTimer _typing = new();
    int _typed, _dots;

    public StartupLoader(Image mark, TextBlock text, Rectangle caret)
    {
        _mark = mark;
        _text = text;
        _caret = caret;
    }

    public void ShowMark(double dpiScale)
    {
        var wanted = (int)Math.Round(MarkSize * dpiScale);
        // With dpiScale 1.5, wanted is 72 and 72 is drawn 1:1. With 1.1, wanted is 53 and 60 is
        // chosen. With 2.5, wanted is 120, nothing is large enough, and 96 is used.
        var size = MarkSizes.FirstOrDefault(s => s >= wanted, MarkSizes[^1]);
        _mark.Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/loader/mark-{size}.png"));
        // Smoothing interpolates between the pixels of a bitmap it resamples --
        // that is all blur; the matching size is the only size drawn 1:1.
        RenderOptions.SetBitmapScalingMode(_mark,
            size == wanted ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
    }

    public void Start()
    {
        _typing.Interval = LetterDelay;
        _typing.Tick += (_, _) => Type();
        _typing.Start();

        var glow = new DoubleAnimationUsingKeyFrames
        {
            Duration = BlinkCycle,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        glow.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // The caret is visible for the first 0.55 s of each 1.1 s cycle and hidden for the rest.
        glow.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(BlinkOff)));
        _caret.BeginAnimation(UIElement.OpacityProperty, glow);
    }

    public void Stop()
    {
        _typing.Stop();
        // Passing null removes the animation, so opacity returns to its base value.
        _caret.BeginAnimation(UIElement.OpacityProperty, null);
    }

    void Type()
    {
        if (_typed < Word.Length)
        {
            _text.Text = Word[..++_typed];
            // After the last letter, the interval switches to WordPause and stays there for the
            // dot cycle.
            _typing.Interval = _typed == Word.Length ? WordPause : LetterDelay;
        }
        else
        {
            // Dots run 1, 2, 3, 0, so the text goes "Loading.", "Loading..", "Loading..." and back
            // to "Loading".
            _dots = (_dots + 1) % (MaxDots + 1);
            _text.Text = Word + new string('.', _dots);
        }
    }
}
