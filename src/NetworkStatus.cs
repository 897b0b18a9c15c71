/*
 * Tracks whether any non-loopback network interface is up, and raises AvailabilityChanged only
 * when that answer flips. The static constructor stores the first answer and hooks the platform's
 * address and availability change events. Each such event recomputes the answer and compares it
 * with the stored one.
 */
namespace ZenroRa {
	using System;
	using System.Diagnostics;
	using System.Linq;
	using System.Net.NetworkInformation;

	public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);

	public class NetworkStatusChangedArgs : EventArgs
	{
	}

	// Disponibilité du réseau (hors boucle locale) et signal de ses changements
	public static class NetworkStatus
	{
		#region MEMBERS
		private static bool m_bAvailable;
		#endregion

		static NetworkStatus()
		{
			m_bAvailable = IsAvailable;
			try
			{
				NetworkChange.NetworkAddressChanged += DoNetworkChanged;
				NetworkChange.NetworkAvailabilityChanged += DoNetworkChanged;
			}
			catch (Exception ex)
			{
				// If hooking fails, IsAvailable still answers on demand, but AvailabilityChanged
				// never fires, since only DoNetworkChanged raises it.
				Trace.WriteLine("WARNING: network changes won't be followed: " + ex.Message);
			}
		}

		// un réseau autre que la boucle locale est actif
		public static bool IsAvailable
		{
			get
			{
				return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
					&& n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
			}
		}

		public static event NetworkStatusChangedHandler AvailabilityChanged;

		private static void DoNetworkChanged(object sender, EventArgs e)
		{
			bool bAvailable = IsAvailable;
			// Events that leave availability unchanged are dropped, so listeners hear each flip
			// once, with a null sender.
			if (bAvailable == m_bAvailable)
				return;

			m_bAvailable = bAvailable;
			Trace.WriteLine("Network availability changed: " + bAvailable);
			if (AvailabilityChanged != null)
				AvailabilityChanged(null, new NetworkStatusChangedArgs());
		}
	}
}
