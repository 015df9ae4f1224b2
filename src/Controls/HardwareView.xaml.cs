using System;
using System.Threading.Tasks;
using TorraRen.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace TorraRen.Controls;

// The hardware info as a full view with a back button, the rig card and the threads setting.
public sealed partial class HardwareView : UserControl
{
    public event Action? BackRequested;

    public HardwareView()
    {
        InitializeComponent();
        ThreadsSlider.Maximum = MaxThreads;
        SyncThreads();
    }

    // The threads slider reads the stored setting, clamped to this machine; zero stands for AUTO.
    // Takes effect the next time a model loads.
    private void SyncThreads()
    {
        // The flag stops the programmatic value change from saving.
        _syncingThreads = true;
        // A stored count above this machine's cores is shown clamped, but the setting is not
        // rewritten until the slider moves.
        ThreadsSlider.Value = App.Settings.ThreadCount is { } saved and > 0 ? Math.Min(saved, MaxThreads) : 0;
        _syncingThreads = false;
        ShowThreads();
    }

    /// <summary>
    /// At least 1, so the slider always has a non-empty range.
    /// </summary>
    private static readonly int MaxThreads = Math.Max(1, Environment.ProcessorCount);
    private bool _syncingThreads;

    private void ThreadsSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // ValueChanged can fire while the XAML is still loading, before ThreadsValue exists.
        if (ThreadsValue == null) return;
        ShowThreads();
        if (_syncingThreads) return;
        var value = (int)Math.Round(e.NewValue);
        // Zero is stored as null, meaning AUTO.
        App.Settings.ThreadCount = value <= 0 ? null : value;
        App.Settings.Save();
    }

    private void ShowThreads()
    {
        var n = (int)Math.Round(ThreadsSlider.Value);
        ThreadsValue.Text = n > 0 ? n.ToString() : "AUTO";
        ThreadsCaption.Text = "CPU threads for reading your prompt and writing the reply. "
            + "More is not always faster: memory bandwidth runs out long before the CPU does. "
            + $"{MaxThreads} available, default AUTO. Takes effect the next time a model is loaded.";
    }

    private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    // The report for the current theme; the hardware read runs off the UI thread.
    public async void Refresh()
    {
        SyncThreads();
        // Any earlier report stays visible until the new read finishes.
        var rig = await Task.Run(HardwareInfo.Read);
        RigHost.Children.Clear();
        RigHost.Children.Add(HardwareCard.Build(rig, this, compact: true));
    }

    /// <summary>
    /// With the minimum height matching the viewport, the column is vertically centred until the
    /// content grows taller and scrolls.
    /// </summary>
    private void Scroll_SizeChanged(object sender, SizeChangedEventArgs e) =>
        CentreHost.MinHeight = e.NewSize.Height;
}
