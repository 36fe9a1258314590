/*
 * Drives the module as the host does. Each test loads it for an SSID, sends encrypted requests and
 * raises session events directly. It then checks the limit recorded by the XTU stub, the decrypted
 * answers, observer events or the connection status. The mode, the observer and the stubs'
 * settings are static, so state carries over between loads and tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

using Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK;

using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.PerformanceControlACDC;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.Device;

using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

using Xunit;

// One class, so that the tests, which share static state, run one after another.
public class EntryTests
{
	/// <summary>
	/// Static because xUnit makes a new instance for each test, and Load must still end the entry
	/// of the previous test.
	/// </summary>
	private static Entry _entry;
	private readonly RSA _moduleKeys = RSA.Create(), _appKeys = RSA.Create();
	private AppServiceConnection _connection;

	// Loads as the host does, on AC, and ends the module loaded before, so that its timer stops.
	private void Load(string ssid)
	{
		Environment.SetEnvironmentVariable("SSID", ssid);
		GetDeviceFeatureHelper.IsOnAc = true;
		_connection = new();
		_entry?.Terminated();
		_entry = new Entry(new BgConnection(_connection, _moduleKeys.ToXmlString(true), _appKeys.ToXmlString(false)));
	}

	private string Send(string key, string value = "")
	{
		ValueSet response = _connection.SendMessage(CryptographyHelper.EncryptCommand(key, value, _moduleKeys.ToXmlString(false)));
		return response == null ? null : CryptographyHelper.DecryptCommand(response, _appKeys.ToXmlString(true)).Value;
	}

	[Fact]
	public void RequestsSetTheModeKeptForTheNextLoadAndAnswerTheXtuStatus()
	{
		Load("1A01");
		Send("PerformanceControl.SetModeRequest", "Performance");
		Assert.Equal(65, IntelXtu.PowerLimit);
		// "Turbo" is not a mode; the next request is only expected to be answered as before.
		Send("PerformanceControl.SetModeRequest", "Turbo");
		Assert.Equal("True", Send("PerformanceControl.GetXTUStatusRequest"));
		Assert.Null(Send("PerformanceControl.Nothing", "x"));
		// Performance is kept in the static mode, and on IntelU that is 28 W.
		Load("1A02");
		Assert.Equal(28, IntelXtu.PowerLimit);
	}

	[Fact]
	public void StandbyResumeAndUnlockApplyTheLimitForThePowerSourceAtOnce()
	{
		Load("1A01");
		Send("PerformanceControl.SetModeRequest", "Balanced");
		_entry.ModernStandbySuspend();
		GetDeviceFeatureHelper.IsOnAc = false;
		_entry.ModernStandbyResume();
		// Balanced on IntelH is 45 W, and integer division halves it to 22 on DC.
		Assert.Equal(22, IntelXtu.PowerLimit);
		GetDeviceFeatureHelper.IsOnAc = true;
		_entry.UserUnlock();
		Assert.Equal(45, IntelXtu.PowerLimit);
	}

	[Fact]
	public void NvidiaGpuLowersTheLimitAndAFailedCheckPublishesRpcConnectionFail()
	{
		string pciDevices = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllText(Directory.CreateDirectory(Path.Combine(pciDevices, "gpu")).FullName + "/vendor", "0x10de\n");
		HomeInfoHelper.PciDevicesPath = pciDevices;
		Load("1A01");
		Send("PerformanceControl.SetModeRequest", "Balanced");
		// A vendor file holding the value the helper looks for sets the Nvidia flag: 45 × 4 / 5 =
		// 36.
		Assert.Equal(36, IntelXtu.PowerLimit);

		bool published = false;
		CrossModulesObserver.GetInstance().Subscribe(observerEvent => published = true);
		// The check now throws HsaClientException. The test expects RpcConnectionFail to be
		// published and the limit to lose the Nvidia cut.
		HomeInfoHelper.PciDevicesPath = pciDevices + "/missing";
		Load("1A01");
		Assert.True(published);
		Assert.Equal(45, IntelXtu.PowerLimit);
	}

	[Fact]
	public void AfterAFailedLoadXtuIsFalseAndSessionEventsDoNotThrow()
	{
		// "0000" maps to Unknown, for which the factory throws NotSupportedException.
		Load("0000");
		Assert.Equal("False", Send("PerformanceControl.GetXTUStatusRequest"));
		_entry.UserUnlock();
		_entry.ModernStandbyResume();
		_entry.Terminated();
		_connection.Close();
		// Close raises ServiceClosed, and the entry is expected to store that status in
		// BaseEntry's protected field.
		Assert.Equal(AppServiceConnectionStatus.AppServiceUnavailable, typeof(BaseEntry).GetField("_connectionStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_entry));
	}
}
