/*
 * Hosts the service at the console. It subscribes a handler that prints each USB event and calls
 * WaitForEventThd. It then loads the device class, prints its two checks and calls
 * ScanUSBDevicesThd. After a line of input it disposes the device class, then the event object.
 */
using System;

namespace UDMService
{
	internal static class Program
	{
		private static void Main()
		{
			USBEvent usbEvent = new USBEvent();
			usbEvent.FireEvent += (m, e, szID) => Console.WriteLine($"USB event {e}: {szID}");
			usbEvent.WaitForEventThd();
			using (USBDevClass usbDevClass = new USBDevClass())
			{
				usbDevClass.Load();
				Console.WriteLine($"Provider available: {usbDevClass.IsProviderAvailable()}, USB monitor configured: {usbDevClass.IsUSBMonitorConfigured()}");
				usbDevClass.ScanUSBDevicesThd();
				// Enter or end of input stops the service.
				Console.ReadLine();
			}
			usbEvent.Dispose();
		}
	}
}
