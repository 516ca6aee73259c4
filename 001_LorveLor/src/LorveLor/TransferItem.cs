using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorveLor;

/// <summary>
/// A row in the download or upload list. It is updated in place as the transfer runs, so each
/// change is announced to the binding.
/// </summary>
public sealed class TransferItem : INotifyPropertyChanged
{
    /// <summary>The state while the transfer runs; anything else is how it ended.</summary>
    private const string Running = "running";

    private int _percent;
    private string _state = Running;
    private string? _detail;
    private string _stats = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsUpload { get; set; }

    public int Percent
    {
        get => _percent;
        set => Set(ref _percent, value);
    }

    /// <summary>"running", then "done", "stopped", "error" or the client's reason.</summary>
    public string State
    {
        get => _state;
        set
        {
            if (!Set(ref _state, value)) return;
            OnChanged(nameof(IsTerminal));
            // The rate and time left mean nothing once it has ended.
            if (IsTerminal) Stats = "";
        }
    }

    /// <summary>Files done so far, e.g. "3/10 files".</summary>
    public string? Detail
    {
        get => _detail;
        set => Set(ref _detail, value);
    }

    /// <summary>Rate and time left, e.g. "48.2 Mbit/s · 0:12 left".</summary>
    public string Stats
    {
        get => _stats;
        private set => Set(ref _stats, value);
    }

    public bool IsTerminal => _state != Running;

    /// <param name="mbps">Megabits a second so far.</param>
    /// <param name="remaining">Bytes still to move; negative when the total isn't known.</param>
    public void SetStats(double mbps, long remaining)
    {
        string text = $"{mbps:0.0} Mbit/s";
        double seconds = mbps > 0 ? Math.Ceiling(remaining * 8 / (mbps * 1_000_000)) : double.PositiveInfinity;
        // A stalled start gives absurd times (and would overflow TimeSpan); past 100 hours the
        // time left isn't shown.
        if (remaining >= 0 && seconds < 360_000)
        {
            var left = TimeSpan.FromSeconds(seconds);
            text += left.TotalHours >= 1
                ? $" · {(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00} left"
                : $" · {left.Minutes}:{left.Seconds:00} left";
        }
        Stats = text;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        return true;
    }

    private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
