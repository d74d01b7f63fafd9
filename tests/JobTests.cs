/*
 * Drives a GC79Plugin through every host operation against a card file that each test writes for
 * itself. Open merges per-test key=value changes into a default card, points GC79_CARD at the
 * file, attaches handlers that turn each event into a short text line, and opens the device.
 * Handlers may run on plug-in threads, so the event list is guarded by a lock: Record pulses
 * waiters and Expect blocks until a line with a given prefix arrives or time runs out. xUnit calls
 * Dispose after each test, which closes the device if it is still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CyreZo;
using Xunit;

// One test for each job the host gives the plug-in, then the branches its job rests on, each through a
// GC79Plugin joined as the example host joins it, on a card file of the test's own. The card file is named
// by a process-wide variable, so all tests stay in this one class and run one after another.
public class JobTests : IDisposable
{
	/// <summary>
	/// A stored message put on the card under the key Message. The tests expect this exact text
	/// back in SMSArrived.
	/// </summary>
	const string Delivered = "0791947101000000040B919471214365F700006221210100004005C8329BFD06";
	/// <summary>
	/// Passed to SendSMS, where the tests check only the count the send returns.
	/// </summary>
	const string Submit = "0011000B919471214365F70000AA05C8329BFD06";

	/// <summary>
	/// xUnit builds a new test-class instance for each test, so each test gets a fresh plug-in and
	/// device record.
	/// </summary>
	GC79Plugin plugin = new GC79Plugin();
	PCCardModem device = new PCCardModem { Name = "GC79" };
	List<string> events = new List<string>();
	/// <summary>
	/// Dispose reads this flag. A test that closes the device itself clears it.
	/// </summary>
	bool opened;

	/// <summary>
	/// Each change is "Key=Value" and overrides a default key. "ServiceCentre=" sets an empty
	/// value, because splitting at the equals sign leaves an empty second part.
	/// </summary>
	bool Open(params string[] changes)
	{
		Dictionary<string, string> card = new Dictionary<string, string>
		{
			{ "SIM", "yes" }, { "PIN", "1234" }, { "PUK", "12345678" }, { "Lock", "off" }, { "Blocked", "no" },
			{ "IMSI", "262019876543210" }, { "Manufacturer", "Example Radio" }, { "Model", "GC79" }, { "Revision", "R1A" },
			{ "IMEI", "350000000000001" }, { "Operators", "26201 Home Net, 26202 Other Net" }, { "Signal", "25" },
			{ "ServiceCentre", "+491710000000" }, { "Band", "2" }, { "Phonebooks", "SM 20, ME 10" }, { "Message", Delivered },
		};
		foreach (string change in changes)
			card[change.Split('=')[0]] = change.Split('=')[1];
		// The same path is rewritten by every Open, so only the current test's card exists there.
		string path = Path.Combine(Path.GetTempPath(), "gc79-test.card");
		File.WriteAllLines(path, card.Select(line => line.Key + "=" + line.Value));
		// The card stub reads this variable when its Open runs and falls back to stubs/gc79.card
		// when it is not set.
		Environment.SetEnvironmentVariable("GC79_CARD", path);

		plugin.Device = device;
		// Each event becomes "Name code". NetworkStateChanged also adds the state and message, as
		// in "NetworkStateChanged 102 NoSignal Device Removed".
		plugin.DeviceInitialized += (type, code, message) => Record("DeviceInitialized " + code);
		plugin.NetworkSwitched += (type, code, message) => Record("NetworkSwitched " + code);
		plugin.NetworkStateChanged += (type, code, message, state) => Record("NetworkStateChanged " + code + " " + state + " " + message);
		plugin.SignalStrengthChanged += (type, strength) => Record("SignalStrengthChanged " + strength);
		plugin.SIMSecurityEventOccurred += (type, code, message) => Record("SIMSecurityEventOccurred " + code);
		plugin.ConnectionStateChanged += (type, code, message) => Record("ConnectionStateChanged " + code);
		plugin.TrafficOccurred += (type, sent, received) => Record("TrafficOccurred");
		plugin.SMSArrived += (type, messages) => Record("SMSArrived " + String.Join(" ", messages.Select(sms => sms.PDU)));
		return opened = plugin.OpenDevice();
	}

	/// <summary>
	/// Called on whatever thread raises the event. PulseAll wakes any Expect waiting on the list.
	/// </summary>
	void Record(string line)
	{
		lock (events)
		{
			events.Add(line);
			Monitor.PulseAll(events);
		}
	}

	// Waits for an event that starts with the text and takes it off the list.
	void Expect(string start, int seconds = 12)
	{
		// The deadline is fixed once, so all waits together stay within the given seconds. When
		// the remaining time is negative, it is clamped to zero.
		DateTime until = DateTime.Now.AddSeconds(seconds);
		lock (events)
		{
			int at;
			// Each wake rescans the whole list. Monitor.Wait returns false once time is up, and
			// the assertion then fails, listing what did arrive.
			while ((at = events.FindIndex(line => line.StartsWith(start))) < 0)
				Assert.True(Monitor.Wait(events, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero),
					"no " + start + " in: " + String.Join("; ", events));
			// The matched line is removed, so expecting the same prefix twice needs the event to
			// be raised twice.
			events.RemoveAt(at);
		}
	}

	Gen25Network Selected
	{
		get { return (Gen25Network) plugin.Selected; }
	}

	bool SIM(SIMStateType flag)
	{
		return plugin.SIMStatus.getStatus(flag);
	}

	/// <summary>
	/// Skipped when Open failed or the test already closed the device and cleared the flag.
	/// </summary>
	public void Dispose()
	{
		if (opened)
			plugin.CloseDevice();
	}

	#region 1 open, 2 watch the network, 3 receive SMS
	[Fact]
	public void Open_ConfiguresSearchesAndReportsCreated()
	{
		Assert.True(Open());
		// Exact equality also demands that nothing else was recorded by the time Open returned,
		// and it fixes these three codes in this order.
		Assert.Equal(new[] { "DeviceInitialized " + DriverInitialization.Configuring, "DeviceInitialized " + DriverInitialization.NetworkInitializing,
			"DeviceInitialized " + DevicePluginStatus.DeviceCreatedSuccessful }, events);
	}

	[Fact]
	public void Open_WithoutSIM_DoesNotMonitor()
	{
		// Open still reports success without a SIM. The Present flag shows the missing card.
		Assert.True(Open("SIM=no"));
		Assert.False(SIM(SIMStateType.Present));
		// This gives polling eight seconds. No NetworkSwitched may appear in that time.
		Thread.Sleep(8000);
		Assert.DoesNotContain(events, line => line.StartsWith("NetworkSwitched"));
	}

	[Fact]
	public void Open_AfterAFailedOpen_StillFails()
	{
		// The path names a file that is not there, so opening fails. The second call checks that a
		// failed open leaves nothing that lets a repeat succeed.
		Environment.SetEnvironmentVariable("GC79_CARD", Path.Combine(Path.GetTempPath(), "no-such.card"));
		plugin.Device = device;
		Assert.False(plugin.OpenDevice());
		Assert.False(plugin.OpenDevice());
	}

	[Fact]
	public void Polling_ReportsTheNetworkAndSignal()
	{
		Open();
		// Expect searches the whole list, so these three events may arrive in any order.
		Expect("NetworkSwitched " + NetworkStatus.NetworkSwitched);
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangeSuccessful + " Available");
		Expect("SignalStrengthChanged High");
		// With no manual selection, the first listed operator is used. Signal 25 maps to High in
		// the card stub, because 25 is not below 20.
		Assert.Equal("Home Net", Selected.Name);
		Assert.Equal(SignalStrengthType.High, Selected.SignalStrength);
		Assert.Equal(NetworkStateType.Available, plugin.ActiveState);
	}

	[Fact]
	public void Polling_GPRSAttachingAfterGSM_StillReportsTheNetwork()
	{
		// The stub reports GPRS as NoSignal for the first six seconds after attach, hence the
		// longer wait.
		Open("AttachSeconds=6");
		Expect("NetworkSwitched " + NetworkStatus.NetworkSwitched, 25);
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangeSuccessful + " Available");
	}

	[Fact]
	public void Polling_DeliversStoredSMSOnceAndDeletesThem()
	{
		Open();
		// After the stored message is delivered, a delete-read finds nothing, which shows delivery
		// removed it.
		Expect("SMSArrived " + Delivered, 30);
		Assert.Empty(plugin.ReadAllSMS(SMSFlag.Delete));
	}
	#endregion

	#region 4 unlock the SIM, 5 PIN lock and change
	[Fact]
	public void EnterCredentials_RightPINUnlocksAndTheNetworkFollows()
	{
		Open("Lock=on");
		// These lines are checked with Contains because they were already recorded during Open.
		// Network start-up is not announced while the PIN is missing.
		Assert.Contains("SIMSecurityEventOccurred " + SecurityTypes.CredentialsRequired, events);
		Assert.DoesNotContain("DeviceInitialized " + DriverInitialization.NetworkInitializing, events);
		// 1111 does not match the card PIN 1234.
		Assert.False(plugin.EnterCredentials("1111", null));
		Assert.True(plugin.EnterCredentials("1234", null));
		Expect("SIMSecurityEventOccurred " + SecurityTypes.CredentialsMatchSent);
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangeSuccessful + " Available");
	}

	[Fact]
	public void EnterCredentials_PUKUnblocksWithANewPIN()
	{
		Open("Lock=on", "Blocked=yes");
		Assert.Contains("SIMSecurityEventOccurred " + SecurityTypes.CredentialsRequired, events);
		// With the SIM blocked, the first argument is the PUK 12345678 and the second the new PIN
		// 4321. Disabling the lock with 4321 afterwards proves the new PIN took effect.
		Assert.True(plugin.EnterCredentials("12345678", "4321"));
		Assert.True(SIM(SIMStateType.PINReady));
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangeSuccessful + " Available");
		Assert.True(plugin.EnableCredentials(false, "4321"));
	}

	[Fact]
	public void EnableAndChangeCredentials_FollowTheCardsPIN()
	{
		Open();
		// 0000 is refused and 1234 accepted. After the change to 4321, the old PIN 1234 no longer
		// works.
		Assert.False(plugin.EnableCredentials(true, "0000"));
		Assert.True(plugin.EnableCredentials(true, "1234"));
		Assert.True(SIM(SIMStateType.PINEnabled) && SIM(SIMStateType.PINReady));
		Assert.False(plugin.ChangeCredentials("0000", "4321"));
		Assert.True(plugin.ChangeCredentials("1234", "4321"));
		Assert.False(plugin.EnableCredentials(false, "1234"));
		Assert.True(plugin.EnableCredentials(false, "4321"));
		Assert.False(SIM(SIMStateType.PINEnabled) || SIM(SIMStateType.PINReady));
	}
	#endregion

	#region 6 scan, 7 select, 8 radio power
	[Fact]
	public void ScanForNetworks_ListsTheOperatorsInRange()
	{
		Open();
		// Each card operator "26201 Home Net" is split into MCC "262" (its first three digits),
		// MNC "01" and the name.
		Assert.Equal(new[] { "Home Net 262 01", "Other Net 262 02" },
			plugin.ScanForNetworks().Cast<Gen25Network>().Select(network => network.Name + " " + network.MCC + " " + network.MNC));
	}

	[Fact]
	public void ScanForNetworks_RadioOff_FindsNone()
	{
		Open();
		plugin.Enabled = false;
		// With the radio off, the scan returns null rather than an empty array.
		Assert.Null(plugin.ScanForNetworks());
	}

	[Fact]
	public void SelectNetwork_InRange_SwitchesToManual()
	{
		Open();
		// Index 1 is "Other Net" in card order.
		Assert.True(plugin.SelectNetwork(plugin.ScanForNetworks()[1]));
		Assert.Equal(NetworkSelectionMode.Manual, plugin.ModeOfSelection);
		Assert.Equal("Other Net 262 02", Selected.Name + " " + Selected.MCC + " " + Selected.MNC);
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangeSuccessful + " Available");
	}

	[Fact]
	public void SelectNetwork_OutOfRange_Fails()
	{
		Open();
		// "Nowhere" is not among the card operators, so the mode stays automatic.
		Assert.False(plugin.SelectNetwork(new Gen25Network { Name = "Nowhere" }));
		Assert.Equal(NetworkSelectionMode.Automatic, plugin.ModeOfSelection);
	}

	[Fact]
	public void Enabled_OffDropsTheNetworkAndOnSelectsAutomatically()
	{
		Open();
		// Waiting for High first means a strength has been reported before the radio goes off.
		Expect("SignalStrengthChanged High");
		// A manual choice of the second operator is made here. After power returns, "Home Net"
		// shows that selection went back to automatic.
		Assert.True(plugin.SelectNetwork(new Gen25Network { Name = "Other Net" }));
		plugin.Enabled = false;
		Expect("SignalStrengthChanged None");
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangedToUnavailable + " NoSignal");
		Assert.False(plugin.Enabled);
		// The radio stays off long enough for a polling pass to see it off.
		Thread.Sleep(3000);
		lock (events)
			events.Clear();
		plugin.Enabled = true;
		Expect("NetworkSwitched", 25);
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangeSuccessful + " Available");
		Assert.Equal("Home Net", Selected.Name);
	}
	#endregion

	#region 9 data connection, 10 traffic
	/// <summary>
	/// The RAS stub refuses a profile with an empty phone number, so *99# is needed for the dial to
	/// succeed.
	/// </summary>
	Gen25NetworkProfile Internet()
	{
		Gen25NetworkProfile profile = new Gen25NetworkProfile { Name = "internet" };
		profile.NetworkInformation.APN = "internet";
		profile.DialupInformation.Phone = "*99#";
		return profile;
	}

	[Fact]
	public void ConnectAndDisconnect_ReportTheLinkAndItsAddress()
	{
		Open();
		Assert.True(plugin.Connect(Internet()));
		Expect("ConnectionStateChanged " + ConnectionStatus.Authenticating);
		Expect("ConnectionStateChanged " + ConnectionStatus.ConnectSuccessful);
		// The RAS stub reports the IPv4 address of the interface it picked, and the address is
		// empty again after disconnect.
		Assert.NotEqual("", plugin.ConnectInfo.IPAddress);
		Assert.True(plugin.Disconnect());
		Expect("ConnectionStateChanged " + ConnectionStatus.DisconnectSuccessful);
		Assert.Equal("", plugin.ConnectInfo.IPAddress);
	}

	[Fact]
	public void Connect_ProfileOfAnotherType_FailsAsIncompatible()
	{
		Open();
		// A plain Profile is not a Gen25NetworkProfile. The outer code says the connect failed and
		// the inner code says why.
		ConnectionException failure = Assert.Throws<ConnectionException>(() => plugin.Connect(new Profile { Name = "other" }));
		Assert.Equal(ConnectionStatus.ConnectFailed, failure.Code);
		Assert.Equal(ConnectionStatus.IncompatibleProfile, ((ZMException) failure.InnerException).Code);
	}

	[Fact]
	public void Connected_ReportsTraffic()
	{
		Open();
		plugin.Connect(Internet());
		// The RAS stub reports traffic every two seconds while linked, so eight seconds leaves
		// room for several reports.
		Expect("TrafficOccurred", 8);
	}
	#endregion

	#region 11 SMS settings and sending
	[Fact]
	public void SendSMS_UsesTheCardsServiceCentre()
	{
		Open();
		Assert.Equal("+491710000000", plugin.Settings.ServiceCentreNo);
		// The stub numbers accepted sends 1, 2, 3 and so on.
		Assert.Equal(1, plugin.SendSMS(Submit));
		Assert.Equal(2, plugin.SendSMS(Submit));
	}

	[Fact]
	public async Task SendSMS_NoServiceCentre_SendsOnlyOnceSettingsSetsOne()
	{
		Open("ServiceCentre=");
		// With no service centre, the send gives 0 and Settings reads back an empty number.
		Assert.Equal(0, plugin.SendSMS(Submit));
		Assert.Equal("", plugin.Settings.ServiceCentreNo);
		// The failed send must leave the modem to the other threads.
		Assert.NotNull(await Task.Run(() => plugin.ScanForNetworks()));
		plugin.Settings = new SMSSettings { ServiceCentreNo = "+491710000000" };
		// The refused send used no number, so the first accepted one is still 1.
		Assert.Equal(1, plugin.SendSMS(Submit));
	}

	[Fact]
	public void SendSMS_MalformedPDU_SendsNothing()
	{
		Open();
		// "hello" is not hex and has an odd length, so the card refuses it.
		Assert.Equal(0, plugin.SendSMS("hello"));
	}
	#endregion

	#region 12 phonebook, 13 bands
	[Fact]
	public void Phonebook_SavedEntriesComeBackWithTheCounts()
	{
		Open();
		Assert.True(plugin.SetActiveMemory("ME"));
		// The card gives ME 10 locations, so index 3 fits and index 11 is refused. One used
		// location out of 10 follows.
		Assert.True(plugin.SaveEntry(new PhonebookEntry { Index = 3, Number = "+4911", Name = "Ann Lee" }));
		Assert.False(plugin.SaveEntry(new PhonebookEntry { Index = 11, Number = "+4912", Name = "Bo Lee" }));
		PhonebookMemory memory = plugin.GetMemorySettings();
		Assert.Equal(new[] { 1, 10 }, new[] { memory.Used, memory.TotalLocations });
		Assert.Equal(new[] { "3 +4911 Ann Lee" }, plugin.GetEntries().Select(entry => entry.Index + " " + entry.Number + " " + entry.Name));
	}

	[Fact]
	public void SetActiveMemory_Unknown_Fails()
	{
		Open();
		Assert.False(plugin.SetActiveMemory("XX"));
	}

	[Fact]
	public void SelectBand_ChosenBandBecomesActive()
	{
		Open();
		// The card starts on band 2, and the stub accepts only the values 0 to 4.
		Assert.Equal(new[] { 0, 1, 2, 3, 4 }, plugin.SupportedBands.Select(band => band.Value));
		Assert.Equal(2, plugin.ActiveBand.Value);
		Assert.True(plugin.SelectBand(plugin.SupportedBands[0]));
		Assert.Equal("GSM 900", plugin.ActiveBand.Name);
	}

	[Fact]
	public void SelectBand_ValueTheCardRefuses_Fails()
	{
		Open();
		Assert.Equal(5, plugin.SupportedBands.Count);
		// The stub refuses 9, so the active band stays 2.
		Assert.False(plugin.SelectBand(new Band("Other", 9, false)));
		Assert.Equal(2, plugin.ActiveBand.Value);
	}
	#endregion

	#region 14 refresh, 15 close
	[Fact]
	public void RefreshDeviceData_FillsTheDeviceRecordFromTheCard()
	{
		Open();
		plugin.RefreshDeviceData();
		// Name was set when the record was created. The other fields come from the card's Model,
		// Manufacturer, Revision and IMEI.
		Assert.Equal(new[] { "GC79", "Example Radio", "R1A", "350000000000001", "GC79" },
			new[] { device.Driver, device.Manufacturer, device.Firmware, device.IMEINo, device.Name });
		Assert.NotEqual("", device.DescriptiveName);
	}

	[Fact]
	public void CloseDevice_DropsTheConnectionAndEndsPolling()
	{
		Open();
		plugin.Connect(Internet());
		Assert.True(plugin.CloseDevice());
		opened = false;
		// Closing while connected raises the unavailable state with the message "Device Removed",
		// and also a disconnect.
		Expect("NetworkStateChanged " + NetworkStatus.NetworkStateChangedToUnavailable + " NoSignal Device Removed");
		Expect("ConnectionStateChanged " + ConnectionStatus.DisconnectSuccessful);
		Assert.Equal("", plugin.ConnectInfo.IPAddress);
		// The polling thread is read through reflection by the private field name thrdGC79.
		// Renaming that field breaks this test.
		Thread polling = (Thread) typeof(GC79Plugin).GetField("thrdGC79", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
		Assert.False(polling.IsAlive);
		// The same plug-in opens again with a new card session and polling.
		lock (events)
			events.Clear();
		// The same instance must open again after a close.
		Assert.True(opened = plugin.OpenDevice());
		Expect("NetworkSwitched " + NetworkStatus.NetworkSwitched);
	}
	#endregion
}
