// Stand-in for the laptop's firmware and Intel XTU: SSID from the SSID variable, a settable power
// source, and the last power limit set.
using System;

namespace MIRIVO.Cross.CommonLib.Device
{
	public static class GetDeviceFeatureHelper
	{
		public static string Ssid => Environment.GetEnvironmentVariable("SSID");
		public static bool IsOnAc { get; set; } = true;
	}

	public static class IntelXtu
	{
		public static int PowerLimit { get; private set; }

		public static bool Initialize() => true;

		public static void SetPowerLimit(int watts) => PowerLimit = watts;
	}
}
