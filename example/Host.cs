/*
 * Runs the module from the console. The entry gets the module's private key and the app's public
 * key. A line that names a session event is invoked on the entry. Any other line is sent as a
 * command encrypted for the module, and the answer is decrypted with the app's private key and
 * printed.
 */
#:project ../src/PerformanceControlACDC.csproj
// The host's part: each input line is a session event, or else a request "<key> <value>" of the app.
using System.Reflection;
using System.Security.Cryptography;

using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Bg.PerformanceControlACDC;

using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

using RSA moduleKeys = RSA.Create(), appKeys = RSA.Create();
AppServiceConnection connection = new();
Entry entry = new Entry(new BgConnection(connection, moduleKeys.ToXmlString(true), appKeys.ToXmlString(false)));
string? line;
while ((line = Console.ReadLine()) != null)
{
	MethodInfo? sessionEvent = typeof(IBackgroundAppService).GetMethod(line);
	if (sessionEvent != null)
	{
		sessionEvent.Invoke(entry, null);
		continue;
	}
	// The line is split at the first space only: "PerformanceControl.SetModeRequest Performance"
	// gives a key and a value, and a line with no space gives an empty value.
	string[] request = line.Split(' ', 2);
	ValueSet response = connection.SendMessage(CryptographyHelper.EncryptCommand(request[0], request.Length > 1 ? request[1] : "", moduleKeys.ToXmlString(false)));
	Console.WriteLine(response == null ? "no response" : CryptographyHelper.DecryptCommand(response, appKeys.ToXmlString(true)));
}
