/*
 * Holds what the modules share: the logging levels, a process-wide observer that passes each event
 * to every subscriber, and the mapping from an SSID to a platform.
 */
using System;

namespace MIRIVO.Cross.Logging
{
	public enum LoggingLevel
	{
		User, Warning, Error
	}
}

namespace MIRIVO.Cross.CommonLib
{
	public class CrossModulesObserver
	{
		private static readonly CrossModulesObserver _instance = new();
		private Action<CrossModulesObserverEvent> _subscribers;

		public enum CrossModulesObserverEvent
		{
			RpcConnectionFail
		}

		public static CrossModulesObserver GetInstance() => _instance;

		/// <summary>
		/// Subscribers are combined into one delegate and never removed. Adding one twice calls it
		/// twice, and Publish with none does nothing.
		/// </summary>
		public void Subscribe(Action<CrossModulesObserverEvent> subscriber) => _subscribers += subscriber;

		public void Publish(CrossModulesObserverEvent observerEvent) => _subscribers?.Invoke(observerEvent);
	}
}

namespace MIRIVO.Cross.CommonLib.Device
{
	public enum Platform
	{
		Unknown, IntelH, IntelU
	}

	public static class GetPlatformHelper
	{
		/// <summary>
		/// Only an exact match counts; null and any other string give Unknown.
		/// </summary>
		public static Platform SsidToPlatform(string ssid) => ssid switch
		{
			"1A01" => Platform.IntelH,
			"1A02" => Platform.IntelU,
			_ => Platform.Unknown,
		};
	}
}
