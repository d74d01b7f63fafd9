// Stand-in for Windows dial-up (RAS): the dialled link is this machine's interface that carries its
// first IPv4 address (the loopback one where there is no other), and its traffic is what that
// interface counts while the link is up.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace CyreZo.RASManaged
{
	public class RASConnection : IDisposable
	{
		public event TrafficOccurredDelegate TrafficOccurred;

		NetworkInterface link;
		Timer reports;
		long sentAtConnect, receivedAtConnect;

		public void ConnectSync(string entryName, DialupInformation dialup, UserCredentials credentials)
		{
			if (String.IsNullOrEmpty(dialup.Phone))
				throw new InvalidOperationException("Dialling " + entryName + " failed: no phone number.");
			NetworkInterface[] withIPv4 = NetworkInterface.GetAllNetworkInterfaces().Where(n => IPv4Of(n) != null).ToArray();
			NetworkInterface chosen = withIPv4.FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback) ?? withIPv4.First();
			IPv4InterfaceStatistics counts = chosen.GetIPv4Statistics();
			sentAtConnect = counts.BytesSent;
			receivedAtConnect = counts.BytesReceived;
			link = chosen;
			reports = new Timer(Report, null, 2000, 2000);
		}

		public void GetConnectionInfo(ref string ipAddress)
		{
			NetworkInterface up = link;
			if (up != null)
				ipAddress = IPv4Of(up);
		}

		public void Disconnect(bool wait)
		{
			link = null;
			if (reports != null)
				reports.Dispose();
			reports = null;
		}

		public void Dispose()
		{
			Disconnect(true);
		}

		void Report(object state)
		{
			NetworkInterface up = link;
			if (up == null || TrafficOccurred == null)
				return;
			IPv4InterfaceStatistics counts = up.GetIPv4Statistics();
			TrafficOccurred(NetworkType.GPRS, (int) (counts.BytesSent - sentAtConnect), (int) (counts.BytesReceived - receivedAtConnect));
		}

		static string IPv4Of(NetworkInterface n)
		{
			return n.GetIPProperties().UnicastAddresses
				.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
				.Select(a => a.Address.ToString()).FirstOrDefault();
		}
	}
}
