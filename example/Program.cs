// The example host: does the connection manager's part for the GC79 plug-in. It creates the plug-in,
// hands it the device record, prints every event it raises and calls it from typed commands.
using System;
using System.Linq;
using CyreZo;

namespace Example
{
	/// <summary>
	/// Program keeps no state beyond its three static fields. Main and Run share them: Main wires
	/// the events and reads lines, and Run carries out one command per line.
	/// </summary>
	class Program
	{
		/// <summary>
		/// The one plug-in instance for the whole session. Every command in Run calls this same
		/// object, so state set by one command, such as the chosen network or an open device,
		/// carries over to the next.
		/// </summary>
		static GC79Plugin plugin = new GC79Plugin();
		/// <summary>
		/// The same record is handed to the plug-in in Main and read back by the refresh command.
		/// That is how refresh can print what the plug-in filled in.
		/// </summary>
		static PCCardModem device = new PCCardModem();
		/// <summary>
		/// This is true only while the last open returned true. It is set from the OpenDevice
		/// result, cleared by close, and checked at exit so the device is closed only when it was
		/// left open.
		/// </summary>
		static bool opened = false;

		static void Main()
		{
			// Connect dials the dial-up entry named by the device record.
			device.Name = "GC79";
			// The device and every handler are set before the first command is read. Events raised
			// while an open is still running are therefore printed too.
			plugin.Device = device;
			plugin.DeviceInitialized += (type, code, message) => Console.WriteLine("DeviceInitialized {0} {1}", code, message);
			plugin.NetworkSwitched += (type, code, message) => Console.WriteLine("NetworkSwitched {0} {1}", code, message);
			plugin.NetworkStateChanged += (type, code, message, state) => Console.WriteLine("NetworkStateChanged {0} {1} {2}", code, message, state);
			plugin.SignalStrengthChanged += (type, strength) => Console.WriteLine("SignalStrengthChanged {0}", strength);
			plugin.SIMSecurityEventOccurred += (type, code, message) => Console.WriteLine("SIMSecurityEventOccurred {0} {1}", code, message);
			plugin.ConnectionStateChanged += (type, code, message) => Console.WriteLine("ConnectionStateChanged {0} {1}", code, message);
			plugin.TrafficOccurred += (type, sent, received) => Console.WriteLine("TrafficOccurred sent {0} received {1}", sent, received);
			// One event can carry several messages. Each one is printed with its index, status and
			// raw PDU text.
			plugin.SMSArrived += (type, messages) =>
			{
				foreach (SMSInfo sms in messages)
					Console.WriteLine("SMSArrived {0} status {1} {2}", sms.Index, sms.Status, sms.PDU);
			};

			string line;
			// The loop ends at end of input, where ReadLine gives null, or at a line that is
			// "quit" after trimming.
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				if (line.Trim().Length == 0)
					continue;
				try
				{
					// RemoveEmptyEntries keeps repeated spaces from making empty words, so "pin
					// 1234" gives ["pin", "1234"]. Blank lines were skipped just above, so the
					// first word always exists.
					Run(line.Trim().Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries));
				}
				catch (Exception e)
				{
					// Any failure in a command is printed, and the loop goes on to the next line.
					// A missing argument is one case: "pin" alone makes reading the second word
					// throw an index exception. The inner exception is added when there is one.
					Console.WriteLine(Describe(e) + (e.InnerException == null ? "" : " inner " + Describe(e.InnerException)));
				}
			}
			// Reached at end of input or "quit". The device is closed only if the last open
			// succeeded and no close came after it.
			if (opened)
				Console.WriteLine("CloseDevice {0}", plugin.CloseDevice());
		}

		/// <summary>
		/// The first word picks the command. The remaining words, joined again by single spaces,
		/// become the free-text argument for select, smsc, sms and memory. For example, "select
		/// Other Net" gives rest "Other Net".
		/// </summary>
		static void Run(string[] word)
		{
			string rest = String.Join(" ", word.Skip(1));
			switch (word[0])
			{
				case "open":
					// The assignment inside the call stores the OpenDevice result in opened as it
					// is printed.
					Console.WriteLine("OpenDevice {0}", opened = plugin.OpenDevice());
					break;
				case "close":
					Console.WriteLine("CloseDevice {0}", plugin.CloseDevice());
					// The flag is cleared whatever CloseDevice returned.
					opened = false;
					break;
				case "refresh":
					plugin.RefreshDeviceData();
					// These fields are printed from the shared device record after
					// RefreshDeviceData has run.
					Console.WriteLine("RefreshDeviceData Driver={0} Manufacturer={1} Firmware={2} IMEINo={3} Name={4} DescriptiveName={5}",
						device.Driver, device.Manufacturer, device.Firmware, device.IMEINo, device.Name, device.DescriptiveName);
					break;
				case "status":
					// The cast expects the plug-in to report a Gen25Network. Any exception here is
					// caught and printed by Main.
					Gen25Network selected = (Gen25Network) plugin.Selected;
					Console.WriteLine("Selected {0} MCC={1} MNC={2} State={3} SignalStrength={4}",
						selected.Name, selected.MCC, selected.MNC, selected.State, selected.SignalStrength);
					Console.WriteLine("ActiveType {0}", plugin.ActiveType);
					Console.WriteLine("ActiveState {0}", plugin.ActiveState);
					Console.WriteLine("ModeOfSelection {0}", plugin.ModeOfSelection);
					Console.WriteLine("Enabled {0}", plugin.Enabled);
					// Every SIMStateType value is listed as name=flag, for example "Present=True
					// PINEnabled=False".
					Console.WriteLine("SIMStatus " + String.Join(" ", Enum.GetValues(typeof(SIMStateType)).Cast<SIMStateType>()
						.Select(flag => flag + "=" + plugin.SIMStatus.getStatus(flag))));
					Console.WriteLine("ConnectInfo IPAddress={0}", plugin.ConnectInfo.IPAddress);
					break;
				case "scan":
					// A null scan result is treated as no networks, so only the label is printed.
					Console.WriteLine("ScanForNetworks " + String.Join(", ", (plugin.ScanForNetworks() ?? new Network[0]).Cast<Gen25Network>()
						.Select(network => network.Name + " MCC=" + network.MCC + " MNC=" + network.MNC)));
					break;
				case "select":
					// The name must match a scanned network exactly. If none matches, a network
					// that carries only the typed name is passed on, and the plug-in decides
					// whether it can select it.
					Gen25Network chosen = (plugin.ScanForNetworks() ?? new Network[0]).Cast<Gen25Network>().FirstOrDefault(network => network.Name == rest);
					Console.WriteLine("SelectNetwork {0}", plugin.SelectNetwork(chosen ?? new Gen25Network { Name = rest }));
					Console.WriteLine("ModeOfSelection {0}", plugin.ModeOfSelection);
					break;
				case "power":
					// Only "on" turns the radio on; any other word turns it off. Without a second
					// word, reading it throws and Main prints the exception.
					plugin.Enabled = word[1] == "on";
					Console.WriteLine("Enabled {0}", plugin.Enabled);
					break;
				case "pin":
					// The second word is the PIN, or the PUK. The optional third word is the new
					// PIN and is null when absent.
					Console.WriteLine("EnterCredentials {0}", plugin.EnterCredentials(word[1], word.Length > 2 ? word[2] : null));
					break;
				case "lock":
					// For example, "lock on 1234" enables the lock using PIN 1234.
					Console.WriteLine("EnableCredentials {0}", plugin.EnableCredentials(word[1] == "on", word[2]));
					break;
				case "changepin":
					Console.WriteLine("ChangeCredentials {0}", plugin.ChangeCredentials(word[1], word[2]));
					break;
				case "connect":
					// Words are APN, phone, then optional user and password, as in "connect
					// internet *99# user pass". The APN doubles as the profile name, and a missing
					// user or password becomes an empty string.
					Gen25NetworkProfile profile = new Gen25NetworkProfile { Name = word[1] };
					profile.NetworkInformation.APN = word[1];
					profile.DialupInformation.Phone = word[2];
					profile.UserCredentials.UserName = word.Length > 3 ? word[3] : "";
					profile.UserCredentials.Password = word.Length > 4 ? word[4] : "";
					// C# evaluates arguments left to right, so Connect finishes before the address
					// is read.
					Console.WriteLine("Connect {0} IPAddress={1}", plugin.Connect(profile), plugin.ConnectInfo.IPAddress);
					break;
				case "disconnect":
					Console.WriteLine("Disconnect {0} IPAddress={1}", plugin.Disconnect(), plugin.ConnectInfo.IPAddress);
					break;
				case "smsc":
					// Without text, the current settings are only printed. With text, they are
					// replaced by a new settings object holding that number.
					if (rest.Length > 0)
						plugin.Settings = new SMSSettings { ServiceCentreNo = rest };
					Console.WriteLine("Settings ServiceCentreNo={0}", plugin.Settings.ServiceCentreNo);
					break;
				case "sms":
					Console.WriteLine("SendSMS {0}", plugin.SendSMS(rest));
					break;
				case "memory":
					Console.WriteLine("SetActiveMemory {0}", plugin.SetActiveMemory(rest));
					break;
				case "phonebook":
					PhonebookMemory memory = plugin.GetMemorySettings();
					Console.WriteLine("GetMemorySettings used {0} of {1}", memory.Used, memory.TotalLocations);
					// A null entry list is treated as empty.
					foreach (PhonebookEntry entry in plugin.GetEntries() ?? new PhonebookCollection())
						Console.WriteLine("GetEntries {0} {1} {2}", entry.Index, entry.Number, entry.Name);
					break;
				case "save":
					// Usage is "save 3 +4911 Ann Lee": every word after the number forms the name.
					// A non-numeric index makes int.Parse throw, which Main prints.
					PhonebookEntry newEntry = new PhonebookEntry { Index = int.Parse(word[1]), Number = word[2], Name = String.Join(" ", word.Skip(3)) };
					Console.WriteLine("SaveEntry {0}", plugin.SaveEntry(newEntry));
					break;
				case "bands":
					foreach (Band band in plugin.SupportedBands)
						Console.WriteLine("SupportedBands {0} {1}{2}", band.Value, band.Name, band.Selected ? " (selected)" : "");
					Console.WriteLine("ActiveBand {0} {1}", plugin.ActiveBand.Value, plugin.ActiveBand.Name);
					break;
				case "band":
					int value = int.Parse(word[1]);
					// A value not in the supported list still reaches the plug-in, wrapped in a
					// new unselected Band named after the typed word.
					Band wanted = plugin.SupportedBands.FirstOrDefault(band => band.Value == value) ?? new Band(word[1], value, false);
					Console.WriteLine("SelectBand {0}", plugin.SelectBand(wanted));
					break;
				default:
					Console.WriteLine("Unknown command: {0}", word[0]);
					break;
			}
		}

		/// <summary>
		/// Gives the type name, then the Code for a ZMException, then the message, for example
		/// "ConnectionException 203 ...".
		/// </summary>
		static string Describe(Exception e)
		{
			return e.GetType().Name + (e is ZMException ? " " + ((ZMException) e).Code : "") + " " + e.Message;
		}
	}
}
