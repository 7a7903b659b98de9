/*
 * Drives the animation preview by moving the main view model's active page through the selected
 * page slots, one step at a time or on a timer. Each step goes through the main SelectPageCommand,
 * and the ActivePage change that follows marks the current slot. Selection changes decide whether
 * Play is enabled, and the first activation picks the non-blank pages. One stored direction is
 * shared by timer ticks and ping-pong stepping, and it resets whenever playback or ping-pong mode
 * changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TitanPaint.App.Services;
using TitanPaint.Core.Projects;

namespace TitanPaint.App.ViewModels;

public sealed partial class AnimationViewModel : ObservableObject
{
    public const int MaxFramesPerImage = 50;

    private readonly MainViewModel main;
    /// <summary>
    /// Set on the first activation after construction or Reset, so the automatic page selection
    /// runs once per Reset.
    /// </summary>
    private bool initialised;
    [ObservableProperty] bool isActive;
    [ObservableProperty] bool isPlaying;
    [ObservableProperty] bool pingPong;
    private readonly DispatcherTimer timer = new();
    /// <summary>
    /// Step direction for timer ticks, +1 or -1; ping-pong bouncing flips it at either end of the
    /// order.
    /// </summary>
    private int direction = 1;
    [ObservableProperty] int framesPerImage = 8;

    public AnimationViewModel(MainViewModel main)
    {
        this.main = main;
        Frames = new ObservableCollection<AnimationFrame>(Enumerable.Range(0, Project.PageCount).Select(i => new AnimationFrame(i)));
        foreach (AnimationFrame frame in Frames)
            frame.PropertyChanged += (_, e) =>
            {
                // Play needs at least two selected frames, so its enabled state follows every
                // selection change, and playback stops when fewer remain.
                if (e.PropertyName != nameof(AnimationFrame.IsSelected)) return;
                PlayCommand.NotifyCanExecuteChanged();
                if (!CanPlay()) IsPlaying = false;
            };
        timer.Tick += (_, _) => Step(direction, PingPong);
        UpdateInterval();
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ActivePage)) UpdateCurrent();
        };
        Loc.LanguageChanged += (_, _) => OnPropertyChanged(nameof(SpeedText));
        UpdateCurrent();
    }

    public ObservableCollection<AnimationFrame> Frames { get; }

    public bool IsStopped => !IsPlaying;

    public string SpeedText => Loc.Format("Anim.Speed", new object[] { FramesPerImage, 50.0 / FramesPerImage });

    [RelayCommand]
    void Toggle() => IsActive = !IsActive;

    [RelayCommand]
    void Next() => Step(1, false);

    [RelayCommand]
    void Previous() => Step(-1, false);

    [RelayCommand(CanExecute = nameof(CanPlay))]
    void Play() => IsPlaying = !IsPlaying;

    bool CanPlay() => Frames.Count(f => f.IsSelected) >= 2;

    [RelayCommand]
    void Close() => IsActive = false;

    public void Reset()
    {
        IsPlaying = false;
        initialised = false;
        foreach (AnimationFrame frame in Frames) frame.IsSelected = false;
        // IsActive does not change here, so the generated handler would not fire; calling it
        // directly redoes the automatic selection.
        if (IsActive) OnIsActiveChanged(true);
        UpdateCurrent();
    }

    /// <summary>
    /// Each tick lasts FramesPerImage frames of 20 ms, clamped to 1..50; the default of 8 gives 160
    /// ms per page, 50/8 = 6.25 pages per second.
    /// </summary>
    void UpdateInterval() => timer.Interval = TimeSpan.FromMilliseconds(20 * Math.Clamp(FramesPerImage, 1, MaxFramesPerImage));

    void Step(int delta, bool bounce)
    {
        List<int> order = Frames.Where(f => f.IsSelected).Select(f => f.Index).ToList();
        // With no slot selected, stepping runs over every page.
        if (order.Count == 0) order = Frames.Select(f => f.Index).ToList();
        int at = order.IndexOf(main.ActivePage);
        int page;
        // If the active page is not in the order, forward picks the next higher listed page, or
        // the first, and backward picks the next lower one, or the last.
        if (at < 0)
            page = delta > 0 ? order.FirstOrDefault(p => p > main.ActivePage, order[0])
                             : order.LastOrDefault(p => p < main.ActivePage, order[^1]);
        else if (bounce && order.Count > 1)
        {
            // Example: order [1,3,5] on page 5 with delta 1 flips delta and the stored direction
            // to -1, giving page 3.
            if (at + delta < 0 || at + delta >= order.Count) { direction = delta = -delta; }
            page = order[at + delta];
        }
        else page = order[((at + delta) % order.Count + order.Count) % order.Count];
        main.SelectPageCommand.Execute(page);
    }

    void UpdateCurrent()
    {
        foreach (AnimationFrame frame in Frames) frame.IsCurrent = frame.Index == main.ActivePage;
    }

    static bool IsBlank(TitanPaint.Core.Projects.Page page)
    {
        var pixels = page.Image.Pixels;
        byte first = pixels[0];
        // A page counts as blank when every pixel byte equals the first one.
        foreach (byte p in pixels) if (p != first) return false;
        return true;
    }

    partial void OnIsActiveChanged(bool value)
    {
        if (!value)
        {
            IsPlaying = false;
            return;
        }
        if (initialised) return;
        initialised = true;
        List<AnimationFrame> used = Frames.Where(f => !IsBlank(main.Project.Pages[f.Index])).ToList();
        foreach (AnimationFrame frame in used.Count >= 2 ? used : Frames.ToList()) frame.IsSelected = true;
    }

    partial void OnIsPlayingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsStopped));
        direction = 1;
        if (value && CanPlay())
        {
            timer.Start();
            return;
        }
        timer.Stop();
        // A play request with fewer than two selected slots sets IsPlaying back to false, which
        // re-enters this handler with false.
        if (value) IsPlaying = false;
    }

    partial void OnFramesPerImageChanged(int value)
    {
        UpdateInterval();
        OnPropertyChanged(nameof(SpeedText));
    }

    partial void OnPingPongChanged(bool value) => direction = 1;
}
