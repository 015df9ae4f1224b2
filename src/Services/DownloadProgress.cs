using System.Globalization;

namespace TorraRen.Services
{
    /// <summary>
    /// A snapshot of one engine-model download's progress (bytes, throughput,
    /// and a rolling ETA). Pure data + formatting — no UI, no I/O — so it is
    /// trivially testable.
    /// </summary>
    public readonly record struct DownloadProgress(
        long BytesDownloaded,
        long TotalBytes,
        double MegabytesPerSecond,
        System.TimeSpan Eta)
    {
        /// <summary>0..1 completion ratio. 0 when the total size is unknown.</summary>
        public double Fraction => TotalBytes > 0
            ? System.Math.Clamp((double)BytesDownloaded / TotalBytes, 0, 1)
            : 0;

        /// <summary>Whole-number percent, 0..100.</summary>
        public int Percent => (int)System.Math.Round(Fraction * 100);

        // 1 GB = 2^30 bytes.
        private static string Gb(long bytes) => (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";

        /// <summary>e.g. "0.80 GB / 2.36 GB · 7.2 MB/s · ~2 min remaining".</summary>
        public string StatusLine()
        {
            // An unknown or zero speed shows a dash instead of "0.0 MB/s".
            var speed = MegabytesPerSecond > 0 ? MegabytesPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s" : "—";
            return $"{Gb(BytesDownloaded)} / {Gb(TotalBytes)} · {speed} · {EtaText()}";
        }

        /// <summary>"~2 min remaining" / "~42 s remaining" / "~1 h 3 min remaining" / "estimating…".</summary>
        public string EtaText()
        {
            // A zero speed or a non-positive ETA both yield "estimating…", so early snapshots
            // never show a misleading "~0 s remaining".
            if (MegabytesPerSecond <= 0 || Eta <= System.TimeSpan.Zero) return "estimating…";
            // Hours are truncated and Minutes is only the leftover part, so 63.5 minutes shows as
            // "~1 h 3 min".
            if (Eta.TotalHours >= 1) return $"~{(int)Eta.TotalHours} h {Eta.Minutes} min remaining";
            // Rounds up so the estimate never understates the wait: 90 s shows "~2 min", and 61 s
            // also shows "~2 min".
            if (Eta.TotalMinutes >= 1) return $"~{(int)System.Math.Ceiling(Eta.TotalMinutes)} min remaining";
            return $"~{(int)System.Math.Ceiling(Eta.TotalSeconds)} s remaining";
        }
    }
}
