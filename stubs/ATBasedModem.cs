// Stand-in for the GC79 card and its AT command library: the card, its SIM and radio are read from a
// card file (GC79_CARD, else stubs/gc79.card) and kept in memory; every answer is computed from that
// state and from what the plug-in sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyreZo.ATBasedModems
{
	public enum ATCommandType { Read, Write, Test }

	public class ATBasedModem : IDisposable
	{
		Dictionary<string, string> card = new Dictionary<string, string>();
		List<SMSInfo> messages = new List<SMSInfo>();
		List<Gen3Network> operators = new List<Gen3Network>();
		Dictionary<string, PhonebookEntry[]> phonebooks = new Dictionary<string, PhonebookEntry[]>();
		Dictionary<int, string> contexts = new Dictionary<int, string>();
		bool sim, locked, blocked, pinGiven, attached, netReports, gprsReports;
		string pin, puk, serviceCentre, store, phonebook;
		Gen3Network selected;
		int band, messageReference;
		DateTime attachedAt;

		public bool Power { get; set; }
		public bool ExtendedError { get; set; }
		public bool IsPDU { get; set; }

		public void Open(string port)
		{
			foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("GC79_CARD") ?? "stubs/gc79.card"))
			{
				string text = line.Split('#')[0];
				int equals = text.IndexOf('=');
				if (equals < 0)
					continue;
				string key = text.Substring(0, equals).Trim(), value = text.Substring(equals + 1).Trim();
				if (key == "Message")
					messages.Add(new SMSInfo { Index = messages.Count + 1, Status = 0, PDU = value });
				else
					card[key] = value;
			}
			sim = Card("SIM") == "yes";
			locked = Card("Lock") == "on";
			blocked = Card("Blocked") == "yes";
			pin = Card("PIN");
			puk = Card("PUK");
			serviceCentre = Card("ServiceCentre");
			band = int.Parse(Card("Band"));
			foreach (string op in Items("Operators"))
			{
				string code = op.Split(' ')[0];
				operators.Add(new Gen3Network { MCC = code.Substring(0, 3), MNC = code.Substring(3), Name = op.Substring(code.Length).Trim() });
			}
			foreach (string memory in Items("Phonebooks"))
				phonebooks[memory.Split(' ')[0]] = new PhonebookEntry[int.Parse(memory.Split(' ')[1])];
			phonebook = phonebooks.Keys.FirstOrDefault();
		}

		public void Close() {}

		public void Dispose() {}

		#region Identity
		public string IMSI
		{
			get
			{
				if (!sim)
					return "+CME ERROR: SIM failure";
				if (blocked)
					return "+CME ERROR: SIM PUK required";
				return locked && !pinGiven ? "+CME ERROR: SIM PIN required" : Card("IMSI");
			}
		}
		public string ManufacturerID { get { return Card("Manufacturer"); } }
		public string ModelID { get { return Card("Model"); } }
		public string RevisionNumber { get { return Card("Revision"); } }
		public string SerialNumber { get { return Card("IMEI"); } }
		#endregion

		#region SIM
		public object Pin(ATCommandType type, string code, string newPin)
		{
			if (type == ATCommandType.Read)
			{
				SIMStateTypes state = new SIMStateTypes();
				state.setStatus(SIMStateType.Present, sim);
				state.setStatus(SIMStateType.PINEnabled, sim && locked);
				state.setStatus(SIMStateType.PINReady, sim && locked && pinGiven);
				state.setStatus(SIMStateType.PUKRequired, sim && blocked);
				return state;
			}
			if (!sim)
				return "+CME ERROR: SIM not inserted";
			if (newPin == null ? blocked || code != pin : !blocked || code != puk)
				return "+CME ERROR: incorrect password";
			if (newPin != null)
			{
				pin = newPin;
				blocked = false;
			}
			pinGiven = true;
			return "OK";
		}

		public void SetSIMLock(string code, bool on)
		{
			CheckPin(code);
			locked = on;
			pinGiven = true;
		}

		public void ChangePIN(string oldPin, string newPin)
		{
			CheckPin(oldPin);
			pin = newPin;
		}

		void CheckPin(string code)
		{
			if (!sim || blocked || code != pin)
				throw new InvalidOperationException("+CME ERROR: incorrect password");
		}
		#endregion

		#region Network
		public object NetworkRegStatus(ATCommandType type, bool report)
		{
			if (type == ATCommandType.Write)
			{
				netReports = report;
				return "OK";
			}
			return new Gen3Network { State = Registered ? NetworkStateType.Available : NetworkStateType.NoSignal };
		}

		public object GPRSRegStatus(ATCommandType type, bool report)
		{
			if (type == ATCommandType.Write)
			{
				gprsReports = report;
				return "OK";
			}
			return new Gen3Network { State = Registered && attached && DateTime.Now >= attachedAt ? NetworkStateType.Available : NetworkStateType.NoSignal };
		}

		public object AttachGPRS(ATCommandType type, bool attach)
		{
			// The card's AttachSeconds (none: at once) is how long the GPRS attach takes.
			int seconds;
			int.TryParse(Card("AttachSeconds"), out seconds);
			attached = attach;
			attachedAt = DateTime.Now.AddSeconds(seconds);
			return "OK";
		}

		public object NetworkOperator(ATCommandType type, string name)
		{
			if (type == ATCommandType.Read)
				return new Gen3Network { Name = Registered ? Operator.Name : "" };
			if (!Power)
				return "+CME ERROR: no network service";
			if (type == ATCommandType.Test)
				return operators.Select(op => new Gen3Network { Name = op.Name, MCC = op.MCC, MNC = op.MNC }).ToArray<Network>();
			Gen3Network found = operators.FirstOrDefault(op => op.Name == name);
			if (found == null)
				return "+CME ERROR: no network service";
			selected = found;
			return "OK";
		}

		public SignalStrengthType Rssi
		{
			get
			{
				int level = int.Parse(Card("Signal"));
				if (!Registered || level == 0 || level == 99)
					return SignalStrengthType.None;
				return level < 10 ? SignalStrengthType.Low : level < 20 ? SignalStrengthType.Medium : SignalStrengthType.High;
			}
		}

		public object PDPContext(ATCommandType type, string apn, bool dataCompression, bool headerCompression, int cid = 1)
		{
			contexts[cid] = apn;
			return "OK";
		}

		public string Write(string command, int timeout = 0)
		{
			if (command == "AT*EBSE?")
				return "*EBSE: " + band;
			if (command == "AT+COPS=0,0")
			{
				selected = null;
				return "OK";
			}
			int newBand;
			if (command.StartsWith("AT*EBSE=") && int.TryParse(command.Substring(8), out newBand) && newBand >= 0 && newBand <= 4)
			{
				band = newBand;
				return "OK";
			}
			return "ERROR";
		}

		bool Registered
		{
			get { return Power && sim && !blocked && (!locked || pinGiven) && operators.Count > 0; }
		}

		Gen3Network Operator
		{
			get { return selected ?? operators[0]; }
		}
		#endregion

		#region SMS
		public string ServiceCentreNo
		{
			get { return serviceCentre.Length > 0 ? serviceCentre : "+CMS ERROR: 330"; }
			set { serviceCentre = value; }
		}

		public void SetPreferredStore(string name)
		{
			store = name;
		}

		public int SendMessage(string pdu)
		{
			if (pdu.Length == 0 || pdu.Length % 2 != 0 || !pdu.All(Uri.IsHexDigit))
				throw new InvalidOperationException("+CMS ERROR: 304");
			return ++messageReference;
		}

		public SMSInfo[] ReadAllSMS(bool unread, bool read, bool delete)
		{
			SMSInfo[] stored = messages.ToArray();
			if (delete)
				messages.Clear();
			return stored;
		}
		#endregion

		#region Phonebook
		public bool SetPreferredPhonebook(string name)
		{
			if (!phonebooks.ContainsKey(name))
				return false;
			phonebook = name;
			return true;
		}

		public void GetPreferredPhonebook(string name, ref int used, ref int total)
		{
			used = phonebooks[phonebook].Count(entry => entry != null);
			total = phonebooks[phonebook].Length;
		}

		public void WriteEntry(PhonebookEntry entry)
		{
			if (entry.Index < 1 || entry.Index > phonebooks[phonebook].Length)
				throw new ArgumentOutOfRangeException("entry", "+CME ERROR: invalid index");
			phonebooks[phonebook][entry.Index - 1] = entry;
		}

		public PhonebookCollection ReadEntries(int total)
		{
			PhonebookCollection entries = new PhonebookCollection();
			entries.AddRange(phonebooks[phonebook].Take(total).Where(entry => entry != null));
			return entries;
		}
		#endregion

		string Card(string key)
		{
			string value;
			return card.TryGetValue(key, out value) ? value : "";
		}

		IEnumerable<string> Items(string key)
		{
			return Card(key).Split(',').Select(item => item.Trim()).Where(item => item.Length > 0);
		}
	}
}
