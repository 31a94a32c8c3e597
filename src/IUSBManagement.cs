/*
 * Declares two yes-or-no checks that a USB management provider answers.
 */
namespace ISBNHUBaseProvider
{
	public interface IUSBManagement
	{
		bool IsProviderAvailable();

		bool IsUSBMonitorConfigured();
	}
}
