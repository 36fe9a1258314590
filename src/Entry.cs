/*
 * Runs a background app service that picks a power controller for the device's platform and drives
 * it through standby, lock and logon events. The constructor maps the SSID to a platform, gets a
 * controller from the factory, gives it the current performance mode and an NVIDIA-graphics flag,
 * and then starts it. _dynamicPowerStarted records whether Start returned, and later events use it
 * to either resume or reset the running controller or to start it late. Incoming app-service
 * commands are decrypted with the private key and dispatched by name, and the XTU status reply is
 * encrypted with the public key. Most handlers log exceptions and swallow them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.PerformanceControl.Model;

using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.PerformanceControl;

using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK;

using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.PerformanceControlACDC
{
	public class Entry : BaseEntry, IBackgroundAppService
	{
		private readonly PowerControlBase _dynamicPowerControl;
		/// <summary>
		/// True only after a Start call has returned without throwing, in the constructor or in a
		/// later resume or unlock; until then those events call Start instead of Suspend, Resume or
		/// ResetParameters.
		/// </summary>
		private bool _dynamicPowerStarted;
		private CrossModulesObserver _observer;

		public Entry(object initObj) : base(initObj)
		{
			// A failure at any step is logged and the object is still created, so the flag stays
			// false and later events retry Start.
			try
			{
				BgLoggingHelper.Log("MIRIVO.Bg.PerformanceControlACDC loading", LoggingLevel.User);
				_connection.AddCloseConnectionHandler(ConnectionCloseHandler);
				_connection.AddRequestHandler(ReceivedRequestHandler);
				_observer = CrossModulesObserver.GetInstance();

				string ssid = GetDeviceFeatureHelper.Ssid;
				BgLoggingHelper.Log($"SSID={ssid}", LoggingLevel.User);
				Platform platform = GetPlatformHelper.SsidToPlatform(ssid);
				BgLoggingHelper.Log($"Platform={platform}", LoggingLevel.User);
				_dynamicPowerControl = PowerControlFactory.Get(platform);
				// The mode is read back from the controller and passed with the platform to
				// InitSettings, which runs before Start.
				PerformanceMode currentMode = _dynamicPowerControl.GetPerformaceModeFromSInstance();
				_dynamicPowerControl.InitSettings(platform, currentMode);

				// The flag is assigned before Start; a failed check yields false rather than
				// aborting construction.
				bool isNvGraphic = CheckIsNvidiaGraphic();
				BgLoggingHelper.Log($"CheckIsNvidiaGraphic: {isNvGraphic}", LoggingLevel.User);
				_dynamicPowerControl.IsNvidiaGraphic = isNvGraphic;

				_dynamicPowerControl.Start();
				_dynamicPowerStarted = true;

				BgLoggingHelper.Log("MIRIVO.Bg.PerformanceControlACDC loaded", LoggingLevel.User);
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
			}
		}

		/// <summary>
		/// Returns false on any failure. An HsaClientException also closes the RPC connection and
		/// publishes RpcConnectionFail through the shared observer instance.
		/// </summary>
		private bool CheckIsNvidiaGraphic()
		{
			try
			{
				// The async check runs on a pool thread and is waited on synchronously, so a
				// caller's synchronization context cannot deadlock the wait; GetResult rethrows
				// the fault itself.
				return Task.Run(() => HomeInfoHelper.ChechIfnVidiaAsync()).GetAwaiter().GetResult();
			}
			catch (HsaClientException ex)
			{
				BgLoggingHelper.Log(ex.ToString(), LoggingLevel.Warning);
				HomeInfoHelper.CloseRPCConnection();
				_observer.Publish(CrossModulesObserver.CrossModulesObserverEvent.RpcConnectionFail);
				return false;
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"CheckIsNvidiaGraphic Error = {ex.Message}", LoggingLevel.Error);
				return false;
			}
		}

		public override void ModernStandbySuspend()
		{
			try
			{
				BgLoggingHelper.Log("ModrenStandbySuspend", LoggingLevel.User);
				// Only a started controller is suspended; base handling runs afterward either way.
				if (_dynamicPowerStarted)
				{
					_dynamicPowerControl.Suspend();
				}
				base.ModernStandbySuspend();
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"ModrenStandbySuspend: {ex}", LoggingLevel.Error);
			}
		}

		public override void ModernStandbyResume()
		{
			try
			{
				BgLoggingHelper.Log("ModrenStandbyResume", LoggingLevel.User);
				if (_dynamicPowerStarted)
				{
					_dynamicPowerControl.Resume();
					// A resumed controller also has its parameters reset.
					_dynamicPowerControl.ResetParameters();
				}
				else
				{
					// Reaching here means construction failed before Start, so resume and unlock
					// retry the start; the flag is set once Start returns, so a Start that throws
					// is retried by later events.
					_dynamicPowerControl.Start();
					_dynamicPowerStarted = true;
				}
				base.ModernStandbyResume();
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"ModrenStandbyResume: {ex}", LoggingLevel.Error);
			}
		}

		public override void Terminated()
		{
			// _dynamicPowerControl is null when the factory call in the constructor failed.
			_dynamicPowerControl?.Stop();
			// There is no try here, so an exception from Stop skips base.Terminated.
			base.Terminated();
		}

		public override void UserLock()
		{
			try
			{
				BgLoggingHelper.Log("PerformanceControl UserLock", LoggingLevel.User);
				// Lock changes nothing in the controller, which keeps running; exceptions are
				// logged at User level.
				base.UserLock();
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"{ex}", LoggingLevel.User);
			}
		}

		public override void UserUnlock()
		{
			try
			{
				BgLoggingHelper.Log("PerformanceControl UserUnlock", LoggingLevel.User);
				// Mirrors resume: reset a running controller, otherwise attempt the deferred
				// start.
				if (_dynamicPowerStarted)
				{
					_dynamicPowerControl.ResetParameters();
				}
				else
				{
					_dynamicPowerControl.Start();
					_dynamicPowerStarted = true;
				}
				base.UserUnlock();
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log($"{ex}", LoggingLevel.Error);
			}
		}

		public override void UserLogon()
		{
			BgLoggingHelper.Log("PerformanceControl UserLogon", LoggingLevel.User);
			// Logon and logout reuse the unlock and lock handlers.
			UserUnlock();
		}

		public override void UserLogout()
		{
			BgLoggingHelper.Log("PerformanceControl UserLogout", LoggingLevel.User);
			UserLock();
		}

		public void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
		{
			try
			{
				// The key names the command and the value carries its argument, such as the mode
				// string. Unmatched keys are ignored and get no response.
				KeyValuePair<string, string> msg = CryptographyHelper.DecryptCommand(args.Request.Message, _privateKey);
				string key = msg.Key;
				string value = msg.Value;
				switch (key)
				{
					case "PerformanceControl.SetModeRequest":
						BgLoggingHelper.Log("Set Mode Start", LoggingLevel.User);
						_dynamicPowerControl.SetPerformanceMode(value);
						BgLoggingHelper.Log("Set Mode End", LoggingLevel.User);
						break;
					case "PerformanceControl.GetXTUStatusRequest":
						GetXTUStatusRequest(args);
						break;
				}
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log("ReceivedRequestHandler error " + ex.Message, LoggingLevel.Error);
			}
		}

		private void GetXTUStatusRequest(AppServiceRequestReceivedEventArgs args)
		{
			try
			{
				// Initialization must run before IsIntelXtuInit is read.
				_dynamicPowerControl.InitCpuInfoFunctions();
				SendXTUStatusResponse(args, _dynamicPowerControl.IsIntelXtuInit);
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log("GetXTUStatusRequest() Error = " + ex.Message, LoggingLevel.Error);
				try
				{
					// Even on failure the caller is sent false; a failure of that reply is logged
					// separately.
					SendXTUStatusResponse(args, success: false);
				}
				catch (Exception ex2)
				{
					BgLoggingHelper.Log("GetXTUStatusRequest() Error on try catch = " + ex2.Message, LoggingLevel.Error);
				}
			}
		}

		private void SendXTUStatusResponse(AppServiceRequestReceivedEventArgs args, bool success)
		{
			try
			{
				// The payload is the command name plus "True" or "False" from bool.ToString(). The
				// send is not awaited and its completion handler is empty, so the send's outcome
				// is not checked.
				IAsyncOperation<AppServiceResponseStatus> responseOperation = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand("PerformanceControl.SendXTUStatusResponse", success.ToString(), _publicKey));
				responseOperation.Completed += delegate
				{
				};
			}
			catch (Exception ex)
			{
				BgLoggingHelper.Log(ex.Message ?? "", LoggingLevel.Error);
			}
		}

		public void ConnectionCloseHandler(AppServiceConnectionStatus status)
		{
			// Only the status is recorded in the base field; no cleanup happens here.
			_connectionStatus = status;
		}
	}
}
