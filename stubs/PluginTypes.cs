// Stand-in for the host's plug-in types: the connection manager that loads the GC79 plug-in is not
// rebuilt here. Only the members that the plug-in and the example host use are declared.
using System;
using System.Collections.Generic;

namespace CyreZo
{
	#region Delegates and enums
	public delegate void StateChangedDelegate(NetworkType networkType, int code, string message);
	public delegate void NetworkStateChangedDelegate(NetworkType networkType, int code, string message, NetworkStateType newState);
	public delegate void SignalStrengthDelegate(NetworkType networkType, SignalStrengthType newStrength);
	public delegate void TrafficOccurredDelegate(NetworkType networkType, int sentBytes, int receivedBytes);
	public delegate void SMSArrivedDelegate(NetworkType networkType, SMSInfo[] messages);

	public enum NetworkType { GPRS }
	public enum NetworkStateType { Unavailable, NoSignal, Available }
	public enum SignalStrengthType { None, Low, Medium, High }
	public enum NetworkSelectionMode { Automatic, Manual }
	public enum SIMStateType { Present, PINEnabled, PINReady, PUKSent, PUKRequired }
	public enum SMSFlag { Delete }
	#endregion

	#region Status codes
	public class NetworkStatus
	{
		public const int NetworkSwitched = 100, NetworkStateChangeSuccessful = 101, NetworkStateChangedToUnavailable = 102,
			RadioNotImplemented = 103, NetworkUnsupported = 104;
	}
	public class ConnectionStatus
	{
		public const int ConnectSuccessful = 200, DisconnectSuccessful = 201, Authenticating = 202, ConnectFailed = 203,
			DisconnectFailed = 204, IncompatibleProfile = 205;
	}
	public class DriverInitialization
	{
		public const int Configuring = 300, NetworkInitializing = 301;
	}
	public class DevicePluginStatus
	{
		public const int DeviceCreatedSuccessful = 400;
	}
	public class SecurityTypes
	{
		public const int CredentialsRequired = 500, CredentialsMatchSent = 501;
	}
	public class SMSStatus
	{
		public const int SMSNotImplemented = 600;
	}
	#endregion

	#region Exceptions
	public class ZMException : Exception
	{
		public readonly int Code;
		public ZMException(int code, string message, Exception inner = null) : base(message, inner)
		{
			Code = code;
		}
	}
	public class ConnectionException : ZMException
	{
		public ConnectionException(int code, string message, Exception inner) : base(code, message, inner) {}
	}
	#endregion

	#region Data types
	public class Network
	{
		public NetworkStateType State;
		public string VolumeUnit;
		public NetworkType TypeOfNetwork;
	}
	public class Gen25Network : Network
	{
		public string Name = "", MNC = "", MCC = "";
		public SignalStrengthType SignalStrength;
	}
	public class Gen3Network : Gen25Network {}

	public class SIMStateTypes
	{
		bool[] flags = new bool[5];
		public bool getStatus(SIMStateType type) { return flags[(int) type]; }
		public void setStatus(SIMStateType type, bool value) { flags[(int) type] = value; }
	}

	public class SMSSettings
	{
		public string ServiceCentreNo = "";
	}
	public class SMSInfo
	{
		public int Index, Status;
		public string PDU;
	}

	public class PhonebookEntry
	{
		public int Index;
		public string Number, Name;
	}
	public class PhonebookCollection : List<PhonebookEntry> {}
	public class PhonebookMemory
	{
		public readonly string Storage;
		public readonly int Used, TotalLocations;
		public PhonebookMemory(string storage, int used, int total)
		{
			Storage = storage;
			Used = used;
			TotalLocations = total;
		}
	}

	public class Band
	{
		public readonly string Name;
		public readonly int Value;
		public bool Selected;
		public Band(string name, int value, bool selected)
		{
			Name = name;
			Value = value;
			Selected = selected;
		}
	}
	public class BandsCollection : List<Band> {}

	public class CurrentConnectionInfo
	{
		public string IPAddress = "";
	}

	public class HardwareDevice
	{
		public string Name = "", DescriptiveName = "", Driver, Manufacturer, Firmware;
	}
	public class PCCardModem : HardwareDevice
	{
		public string IMEINo = "";
	}

	public class Profile
	{
		public string Name;
	}
	public class DialupInformation
	{
		public string Phone;
	}
	public class NetworkInformation
	{
		public string APN;
		public bool DataCompression, HeaderCompression;
	}
	public class UserCredentials
	{
		public string UserName, Password;
	}
	public class Gen25NetworkProfile : Profile
	{
		public DialupInformation DialupInformation = new DialupInformation();
		public NetworkInformation NetworkInformation = new NetworkInformation();
		public UserCredentials UserCredentials = new UserCredentials();
	}
	#endregion

	#region The plug-in contract
	public abstract class DevicePlugin
	{
		protected HardwareDevice device;
		protected bool isReady, enabled, isCriticalActRunning;
		protected string profileName;
		protected Profile zmProfile;

		// The host hands the device record in and reads it back.
		public HardwareDevice Device
		{
			get { return device; }
			set { device = value; }
		}

		public abstract event StateChangedDelegate DeviceInitialized;
		public abstract bool OpenDevice();
		public abstract bool CloseDevice();
		public abstract bool PauseProcess();
		public abstract bool ResumeProcess();
		public abstract void RefreshDeviceData();
	}

	public interface IConnection
	{
		CurrentConnectionInfo ConnectInfo { get; }
		event StateChangedDelegate ConnectionStateChanged;
		bool Connect(Profile profile);
		bool Disconnect();
		bool AbortConnection();
	}

	public interface INetworkSelection
	{
		Network[] ScanForNetworks();
		event StateChangedDelegate NetworkSelected;
		Network Selected { get; }
		NetworkSelectionMode ModeOfSelection { get; set; }
		bool SelectNetwork(Network newNetwork);
	}

	public interface IRadio
	{
		event TrafficOccurredDelegate TrafficOccurred;
		bool Enabled { get; set; }
	}

	public interface ISIM
	{
		SIMStateTypes SIMStatus { get; set; }
		event StateChangedDelegate SIMSecurityEventOccurred;
		bool EnableCredentials(bool enabled, string pinValue);
		bool EnterCredentials(string currentPINPUK, string newPIN);
		bool ChangeCredentials(string currentPIN, string newPIN);
	}

	public interface INetworkState
	{
		NetworkStateType ActiveState { get; set; }
		event NetworkStateChangedDelegate NetworkStateChanged;
	}

	public interface IWirelessNetworkState
	{
		event SignalStrengthDelegate SignalStrengthChanged;
	}

	public interface ISwitchableNetwork
	{
		bool SwitchNetwork(NetworkType newNetworkType);
		NetworkType ActiveType { get; }
		event StateChangedDelegate NetworkSwitched;
	}

	public interface ISMS
	{
		SMSSettings Settings { get; set; }
		bool ConfigureSMS();
		bool DeleteSMS(int index);
		bool DeleteAllSMS(int index, SMSFlag flagValue);
		SMSInfo ReadSMS(int index);
		SMSInfo[] ReadAllSMS(SMSFlag flagValue);
		int SendSMS(SMSInfo newMessage);
		int SendSMS(string newSMS);
		bool SupportsPDU { get; }
		event SMSArrivedDelegate SMSArrived;
	}

	public interface IPhonebook
	{
		bool SetActiveMemory(string memory);
		PhonebookMemory GetMemorySettings();
		bool SaveEntry(PhonebookEntry newEntry);
		bool DeleteEntry(int index);
		PhonebookCollection GetEntries();
	}

	public interface IBandSelection
	{
		BandsCollection SupportedBands { get; }
		Band ActiveBand { get; }
		bool SelectBand(Band newBand);
	}
	#endregion
}
