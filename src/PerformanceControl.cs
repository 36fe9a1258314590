/*
 * Sets the CPU power limit from the mode, the platform, the power source and an Nvidia flag. Tune
 * computes the limit under a lock and applies it only when it changes. Start initialises the CPU
 * functions and then, like Resume, tunes at once and rearms a 5-second timer that keeps tuning;
 * Suspend pauses that timer. The mode is static, so all instances share it.
 */
using System;
using System.Threading;

using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.PerformanceControl.Model;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.Logging;

namespace MIRIVO.Bg.PerformanceControl.Model
{
	public enum PerformanceMode
	{
		Balanced, Performance, Silent
	}
}

namespace MIRIVO.Cross.PerformanceControl
{
	public abstract class PowerControlBase
	{
		// The mode in effect, kept across loads.
		private static PerformanceMode _sInstanceMode = PerformanceMode.Balanced;
		private readonly object _tuneLock = new();
		private Platform _platform;
		private Timer _timer;
		private int _lastPowerLimit;

		public bool IsNvidiaGraphic { get; set; }
		public bool IsIntelXtuInit { get; protected set; }

		public PerformanceMode GetPerformaceModeFromSInstance() => _sInstanceMode;

		public void InitSettings(Platform platform, PerformanceMode mode)
		{
			_platform = platform;
			_sInstanceMode = mode;
		}

		public void SetPerformanceMode(string mode)
		{
			// A name outside the enum, such as "Turbo", throws ArgumentException before Tune runs,
			// so the mode stays as it was.
			_sInstanceMode = Enum.Parse<PerformanceMode>(mode);
			Tune();
		}

		public void Start()
		{
			InitCpuInfoFunctions();
			Resume();
		}

		public void Resume()
		{
			Tune();
			(_timer ??= new Timer(_ => Tune())).Change(5000, 5000);
		}

		public void Suspend() => _timer?.Change(Timeout.Infinite, Timeout.Infinite);

		public void Stop() => _timer?.Dispose();

		public void ResetParameters()
		{
			// Zero never equals a computed limit, since the smallest is 10 / 2 × 4 / 5 = 4, so the
			// next Tune always applies.
			_lastPowerLimit = 0;
			Tune();
		}

		public abstract void InitCpuInfoFunctions();

		protected abstract void ApplyPowerLimit(int watts);

		private void Tune()
		{
			lock (_tuneLock)
			{
				// Watts on AC in Balanced, Performance and Silent; half of that on DC.
				int[] acWatts = _platform == Platform.IntelH ? [45, 65, 25] : [15, 28, 10];
				int watts = acWatts[(int)_sInstanceMode];
				if (!GetDeviceFeatureHelper.IsOnAc)
				{
					watts /= 2;
				}
				if (IsNvidiaGraphic)
				{
					// With integer steps, Balanced on IntelH is 45 W, 22 on DC, and 36 or 17 with
					// Nvidia.
					watts = watts * 4 / 5;
				}
				if (watts != _lastPowerLimit)
				{
					ApplyPowerLimit(watts);
					_lastPowerLimit = watts;
					BgLoggingHelper.Log($"Power limit {watts} W ({_sInstanceMode})", LoggingLevel.User);
				}
			}
		}
	}

	public class IntelPowerControl : PowerControlBase
	{
		public override void InitCpuInfoFunctions() => IsIntelXtuInit = IntelXtu.Initialize();

		protected override void ApplyPowerLimit(int watts) => IntelXtu.SetPowerLimit(watts);
	}

	public static class PowerControlFactory
	{
		public static PowerControlBase Get(Platform platform)
		{
			// Every platform other than Unknown gets the Intel control.
			if (platform == Platform.Unknown)
			{
				throw new NotSupportedException($"Platform {platform}");
			}
			return new IntelPowerControl();
		}
	}
}
