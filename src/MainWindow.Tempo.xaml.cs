using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace nplay24;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private double currentTempo;
    private string songLength = "";

    // Tap tempo: the last taps' ticks (at most tempoNum), and a pause longer than
    // lastclick_delay ms starts a new count.
    private double tapTempo;
    private List<int> tempoTicks = new List<int>();
    private int tempoNum = 8;
    private int lastTempoClicked;
    private int lastclick_delay = 2000;

    // Tick after which Draw runs DoDetectTempo(true); recalcingTempo is true while it runs.
    private int reqRecalcTempoTick;
    private bool recalcingTempo;

    /// <summary>
    /// Beats per minute of the track at its own speed; 0 when unknown.
    /// </summary>
    public double CurrentTempo
    {
        get => currentTempo;
        set
        {
            if (currentTempo == value) return;
            currentTempo = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Length and detected tempo of the track, e.g. "3:45 / 120.0 BPM".
    /// </summary>
    public string SongLength
    {
        get => songLength;
        set
        {
            if (songLength == value) return;
            songLength = value;
            OnPropertyChanged();
        }
    }
}
