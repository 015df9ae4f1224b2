/*
 * Samples hardware through HardwareInfo.Read and publishes a snapshot of OS, CPU, RAM and GPU
 * details as a RigPayload, read through Rig. Start takes one reading at once, then a timer repeats
 * it every four seconds until Stop disposes that timer. Each refresh replaces the payload and
 * LastMeasuredAt with new objects, so readers get either the previous snapshot or the new one.
 * Health reports a fixed identity and version and is available even before Start.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using TorraRen.Models;
using Microsoft.Win32;

namespace TorraRen.Services;

public static class HardwareInspector
{
	public const int Schema = 1;

	public const string AppId = "abliteration";

	private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(4.0);

	private static Timer? _timer;

	private static RigPayload? _payload;

	private static HealthInfo? _health;

	private static RigInfo? _baseline;

	private static readonly object _gate = new object();

	public static string AppVersion { get; } = ReadAssemblyVersion();


	public static string LastMeasuredAt { get; private set; } = string.Empty;


	/// <summary>
	/// If read before Start, this creates the value lazily; Start later overwrites it with an equal
	/// value.
	/// </summary>
	public static HealthInfo Health => _health ?? (_health = new HealthInfo(true, AppId, AppVersion, Schema));

	public static RigPayload? Rig => _payload;

	public static void Start()
	{
		lock (_gate)
		{
			// Only the first call creates a timer, so a repeated Start while running does nothing.
			if (_timer != null)
			{
				return;
			}
			_health = new HealthInfo(true, AppId, AppVersion, Schema);
			// Sampling once here fills Rig before Start returns, because the timer's first tick
			// comes only after one RefreshInterval.
			Refresh();
			_timer = new Timer(delegate
			{
				Refresh();
			}, null, RefreshInterval, RefreshInterval);
		}
	}

	public static void Stop()
	{
		lock (_gate)
		{
			_timer?.Dispose();
			_timer = null;
		}
	}

	private static void Refresh()
	{
		// A failed sample is discarded, and the previous payload and timestamp stay as they were.
		try
		{
			RigInfo rigInfo = HardwareInfo.Read();
			if (_baseline == null)
			{
				_baseline = rigInfo;
			}
			// UTC to the second, with a literal trailing Z.
			string measuredAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
			LastMeasuredAt = measuredAt;
			_payload = new RigPayload(Schema, AppVersion, BuildOs(), BuildCpu(rigInfo), new RigRam(RigFormat.ToWholeGb(rigInfo.RamTotalMb), RigFormat.ToWholeGb(rigInfo.RamFreeMb)), BuildGpu(rigInfo), measuredAt);
		}
		catch (Exception)
		{
		}
	}

	private static RigCpu BuildCpu(RigInfo rig)
	{
		string? model = string.IsNullOrWhiteSpace(rig.CpuShortName) ? null : rig.CpuShortName;
		string? vendor = VendorFromCpuName(rig.CpuName);
		// Zero or negative counts become null, meaning unknown rather than none.
		int? cores = rig.CpuCores > 0 ? rig.CpuCores : null;
		int? threads = rig.CpuThreads > 0 ? rig.CpuThreads : null;
		return new RigCpu(model, vendor, cores, threads);
	}

	private static string? VendorFromCpuName(string cpuName)
	{
		if (string.IsNullOrWhiteSpace(cpuName))
		{
			return null;
		}
		string upper = cpuName.ToUpperInvariant();
		// Intel is tested first, so a name containing both Intel and AMD maps to GenuineIntel.
		if (upper.Contains("INTEL"))
		{
			return "GenuineIntel";
		}
		if (upper.Contains("AMD") || upper.Contains("RYZEN"))
		{
			return "AuthenticAMD";
		}
		return null;
	}

	private static RigGpu BuildGpu(RigInfo rig)
	{
		RigGpu noGpu = new RigGpu(null, null, 0, 0);
		// Integrated GPUs, and cards under 2048 MB below, are both reported as no GPU with zero
		// VRAM.
		if (rig.GpuName == null || rig.IsIntegratedGpu)
		{
			return noGpu;
		}
		if (rig.GpuVramMb < 2048)
		{
			return noGpu;
		}
		return new RigGpu(rig.GpuName, VendorFromGpuName(rig.GpuName), RigFormat.ToWholeGb(rig.GpuVramMb), null);
	}

	private static string? VendorFromGpuName(string name)
	{
		string upper = name.ToUpperInvariant();
		// Matches are plain substrings checked in this order, so NVIDIA terms win over AMD, and
		// AMD over Intel.
		if (upper.Contains("NVIDIA") || upper.Contains("GEFORCE") || upper.Contains("RTX") || upper.Contains("GTX") || upper.Contains("QUADRO") || upper.Contains("TESLA"))
		{
			return "NVIDIA";
		}
		if (upper.Contains("AMD") || upper.Contains("RADEON"))
		{
			return "AMD";
		}
		if (upper.Contains("INTEL") || upper.Contains("ARC"))
		{
			return "Intel";
		}
		return null;
	}

	private static RigOs BuildOs()
	{
		return new RigOs("Windows", RigFormat.NumericVersion(FriendlyWindowsVersion()), FriendlyArch());
	}

	private static string FriendlyWindowsVersion()
	{
		try
		{
			int build = Environment.OSVersion.Version.Build;
			// Builds from 22000 are Windows 11, earlier ones Windows 10; build 22631 gives "11
			// 23H2", 19045 gives "10 22H2", and anything below 19041 keeps its raw number, so
			// 18363 gives "10 18363".
			string release = ((build >= 22000) ? ((build >= 26100) ? "24H2" : ((build >= 22631) ? "23H2" : ((build >= 22621) ? "22H2" : "21H2"))) : ((build >= 19042) ? ((build >= 19045) ? "22H2" : ((build >= 19044) ? "21H2" : ((build >= 19043) ? "21H1" : "20H2"))) : ((build < 19041) ? build.ToString() : "2004")));
			if (build >= 22000)
			{
				return "11 " + release;
			}
			return "10 " + release;
		}
		catch
		{
			return "Windows";
		}
	}

	private static string FriendlyArch()
	{
		// Common architectures get GNU-style names; any other falls back to its lowercase enum
		// name, such as "arm".
		return RuntimeInformation.OSArchitecture switch
		{
			Architecture.X64 => "x86_64", 
			Architecture.Arm64 => "aarch64", 
			Architecture.X86 => "x86", 
			_ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), 
		};
	}

	private static string ReadAssemblyVersion()
	{
		try
		{
			Version? version = Assembly.GetExecutingAssembly().GetName().Version;
			if (version != null)
			{
				return $"{version.Major}.{version.Minor}.{version.Build}";
			}
			return "0.0.0";
		}
		catch
		{
			return "0.0.0";
		}
	}
}
