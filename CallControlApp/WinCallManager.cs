using CallControl.CallControlProvider;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp
{
	/// <summary>
	/// Chooses the call-control route by headset connection type: Bluetooth headsets go through the
	/// Win32 VOIP provider and USB headsets go through CCSDK.
	/// </summary>
	public class WinCallManager : CallManager
	{
		//Implies which interacts with Win32 apis
		private readonly ICallControlProvider voipCallControlProvider;

		//Implies which interacts with CCSDK libraries
		private readonly CcSdkCallControlProvider ccsdkCallControlProvider;

		/// <summary>
		/// Both providers are created once here and shared for the lifetime of this singleton.
		/// </summary>
		public WinCallManager(ILoggerFactory loggerFactory) :
			base(loggerFactory)
		{
			this.voipCallControlProvider = new VoipCallControlProvider(loggerFactory);
			this.ccsdkCallControlProvider = new CcSdkCallControlProvider(loggerFactory);
		}

		/// <summary>
		/// Gets call contol provider for supported for Bluetooth device.
		/// </summary>
		/// <returns>VOIP due to control limitation to CCSDK libraries in SDK version &lt; 4.9.1</returns>
		protected override ICallControlProvider GetBluetoothCallControlProvider()
		{
			// Always VOIP for Bluetooth, so Bluetooth calls never go through CCSDK.
			return voipCallControlProvider;
		}

		/// <summary>
		/// Gets call contol provider for supported for USB device.
		/// </summary>
		/// <returns>CCSDK CTAP provider.</returns>

		protected override ICallControlProvider GetUSBCallControlProvider()
		{
			return ccsdkCallControlProvider;
		}
	}
}
