/*
 * Settings panel that reports bridge and hardware diagnostics, shows and edits the
 * launch-at-startup setting, and raises events asking its host to close it or open other pages.
 * Navigation is left to whoever subscribes to the Requested events, so with no subscriber those
 * clicks do nothing. A guard flag keeps the startup toggle and StartupService in step, so that
 * programmatic updates to the switch are not written back.
 */
using System;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TorraRen.Controls.Dialogs;
using TorraRen.Models;
using TorraRen.Services;
using Windows.ApplicationModel.DataTransfer;

namespace TorraRen.Controls
{
    public sealed partial class SettingsView : UserControl
    {
        /// <summary>
        /// True while the code itself sets StartupToggle.IsOn, because that assignment also raises
        /// Toggled.
        /// </summary>
        private bool _syncingStartupToggle;

        public event Action? CloseRequested;
        public event Action? AppearanceRequested;
        public event Action? ModelsRequested;
        public event Action? HardwareRequested;

        public SettingsView()
        {
            this.InitializeComponent();
            SyncStartupToggle();
            RefreshBridgeDiagnostics();
            VersionText.Text = HardwareInspector.AppVersion;
        }

        /// <summary>
        /// Fills the status lines once, from the constructor; any exception leaves them as they
        /// were.
        /// </summary>
        private void RefreshBridgeDiagnostics()
        {
            try
            {
                BridgeStatusText.Text = App.Bridge?.StatusText ?? "Bridge stopped";
                var measured = HardwareInspector.LastMeasuredAt;
                BridgeMeasuredText.Text = string.IsNullOrEmpty(measured)
                    ? "No hardware reading yet."
                    : "Last reading " + measured;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a plain-text report of the status, version and schema, then the rig as indented
        /// JSON or an "unavailable" note. It copies the report to the clipboard and writes success
        /// or failure into the same text line that the refresh uses.
        /// </summary>
        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"status: {App.Bridge?.StatusText ?? "Bridge stopped"}");
                sb.AppendLine($"app version: {HardwareInspector.AppVersion}");
                sb.AppendLine($"schema: {HardwareInspector.Schema}");
                sb.AppendLine();
                var rig = HardwareInspector.Rig;
                sb.AppendLine(rig is null
                    ? "rig: unavailable (hardware could not be read)"
                    : JsonSerializer.Serialize(rig, new JsonSerializerOptions { WriteIndented = true }));

                var package = new DataPackage();
                package.SetText(sb.ToString());
                Clipboard.SetContent(package);
                BridgeMeasuredText.Text = "Diagnostics copied to clipboard.";
            }
            catch (Exception)
            {
                BridgeMeasuredText.Text = "Could not copy diagnostics.";
            }
        }

        private void SyncStartupToggle()
        {
            _syncingStartupToggle = true;
            try
            {
                StartupToggle.IsOn = StartupService.IsEnabled();
            }
            finally
            {
                _syncingStartupToggle = false;
            }
        }

        private void StartupToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // Ignores the Toggled event raised by SyncStartupToggle's own assignment.
            if (_syncingStartupToggle) return;
            StartupService.SetEnabled(StartupToggle.IsOn);
            // Re-reads the real state, so the switch shows what StartupService reports after the
            // write rather than only what was tapped.
            SyncStartupToggle();
        }

        private void Pill_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Half the height fully rounds the ends: a pill 32 high gets radius 16. Border is not
            // a Control, so it needs its own branch.
            var radius = new CornerRadius(e.NewSize.Height / 2);
            if (sender is Control control)
                control.CornerRadius = radius;
            else if (sender is Border border)
                border.CornerRadius = radius;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
        private void Appearance_Click(object sender, RoutedEventArgs e) => AppearanceRequested?.Invoke();
        private void Models_Click(object sender, RoutedEventArgs e) => ModelsRequested?.Invoke();
        private void Hardware_Click(object sender, RoutedEventArgs e) => HardwareRequested?.Invoke();

        private void Scroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the host at least as tall as the scroll viewport.
            CentreHost.MinHeight = e.NewSize.Height;
            SettingsColumn.Margin = new Thickness(13);
        }
    }
}
