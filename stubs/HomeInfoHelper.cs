// Stand-in for the hardware support service's client: answers from the PCI devices of this machine.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Ixvevo.Bridge.Client.Exceptions
{
	public class HsaClientException(string message) : Exception(message)
	{
	}
}

namespace Ixvevo.Bridge.Client.SDKs.AppHomeInfoSDK
{
	using Ixvevo.Bridge.Client.Exceptions;

	public static class HomeInfoHelper
	{
		public static string PciDevicesPath = "/sys/bus/pci/devices";

		public static async Task<bool> ChechIfnVidiaAsync()
		{
			if (!Directory.Exists(PciDevicesPath))
			{
				throw new HsaClientException($"{PciDevicesPath} not found");
			}
			foreach (string device in Directory.GetFileSystemEntries(PciDevicesPath))
			{
				string vendor = Path.Combine(device, "vendor");
				if (File.Exists(vendor) && (await File.ReadAllTextAsync(vendor)).Trim() == "0x10de")
				{
					return true;
				}
			}
			return false;
		}

		public static void CloseRPCConnection()
		{
		}
	}
}
