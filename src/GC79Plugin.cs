/*
 * Drives a GPRS modem over AT commands: OpenDevice opens the port, powers the radio, reads SIM
 * state, registers and starts a polling thread; CloseDevice stops that thread and releases the
 * modem and the RAS connection. In between, runGC79Processes polls registration, signal and stored
 * SMS and reports changes through events, while the public members handle connections, network and
 * band choice, SIM credentials, SMS and phonebook. The object lock guards isCriticalActRunning,
 * and the modem lock serialises AT commands, usually through a 5-second TryEnter that skips the
 * command on timeout. User operations raise isCriticalActRunning so the poller leaves the modem
 * alone, and OpenDevice must run first.
 */
using System;
using System.Threading;
using CyreZo.ATBasedModems;
using CyreZo.RASManaged;
using BugsHandler;

namespace CyreZo
{
	public class GC79Plugin : DevicePlugin, IConnection, INetworkSelection, IRadio, ISIM, IWirelessNetworkState, INetworkState, ISwitchableNetwork, ISMS, IPhonebook, IBandSelection
	{
		#region Private members
		//Bugs Handler
		BugsHandler.BugsHandler bugHandler;

		// Modem object
		ATBasedModem modem = null;

		// Background thread for monitoring signal.
		Thread thrdGC79 = null;
		/// <summary>
		/// Inner-loop switch for the poller. startThread sets it before the thread starts and
		/// stopThread clears it. After that the thread idles in its outer wait until shutdownDevice
		/// is signalled.
		/// </summary>
		bool continueThread = false;
		/// <summary>
		/// Set by ConfigureSMS once the service centre number reads back without an error marker.
		/// Until then the poller and SendSMS retry configuration.
		/// </summary>
		bool smsConfigured = false;
		/// <summary>
		/// Signalled by CloseDevice to end the poller's outer loop. A new event is created on each
		/// OpenDevice because CloseDevice closes this one.
		/// </summary>
		private ManualResetEvent shutdownDevice = null;
		
		// Created once per device
		Gen25Network curNetwork = null;
		//Network selection method
		NetworkSelectionMode curNetSelMode = NetworkSelectionMode.Automatic;
		//Maintains the SIM state for this device
		SIMStateTypes simState = null;
		/// <summary>
		/// Holds the service centre number read from or written to the modem. It is created in the
		/// constructor so Settings has an object before configuration.
		/// </summary>
		SMSSettings smsConfig = null;
		/// <summary>
		/// Passed as the phonebook argument to GetPreferredPhonebook by GetMemorySettings.
		/// </summary>
		string phoneBook = "";
		/// <summary>
		/// First result of GetMemorySettings, kept so GetEntries knows how many locations to read.
		/// </summary>
		PhonebookMemory pbookSummary = null;
		
		// Need to maintain these because not necessarily a fresh connection
		bool connected = false;
		/// <summary>
		/// Identity strings cached by OpenDevice and RefreshDeviceData. Each one is queried from
		/// the modem only while it is null or empty, and they survive CloseDevice.
		/// </summary>
		String strManufacturer, strModelId, strRevId, strSerialNo;

		// Plugin supported units list
		BandsCollection bands = null;
		/// <summary>
		/// Created per open cycle in OpenDevice. Its traffic event is forwarded through
		/// onRASTrafficOccurred and unhooked in CloseDevice.
		/// </summary>
		RASConnection rasCon = null;
		/// <summary>
		/// Carries the IP address of the current connection. It is filled on connect or on first
		/// traffic, and cleared on any other connection state.
		/// </summary>
		CurrentConnectionInfo curConInfo = new CurrentConnectionInfo();
		/// <summary>
		/// Set on the first OpenDevice and cleared only by CloseDevice, so repeated opens just
		/// report the stored isReady.
		/// </summary>
		private bool openCalled = false;
		private bool isSimReady = false;
		/// <summary>
		/// True once the SIM needs no PIN or PUK, or one has been accepted. While it is false the
		/// poller leaves its inner loop before any registration query.
		/// </summary>
		private bool isPinorPukSet = false;
		#endregion

		#region Constructor
		/// <summary>
		/// Creates the SIM and SMS state holders up front, so SIMStatus and Settings return objects
		/// even before OpenDevice. The modem, network and RAS objects are created later, in
		/// OpenDevice.
		/// </summary>
		public GC79Plugin()
		{
			bugHandler = new BugsHandler.BugsHandler();
			simState = new SIMStateTypes();
			smsConfig = new SMSSettings();
		}
		#endregion

		#region Background operations

		#region Thread meat 
		/// <summary>
		/// General background operations
		/// </summary>
		private void runGC79Processes()
		{
			try
			{
				// Outer loop: wakes every 5 seconds until CloseDevice sets shutdownDevice, and
				// reruns the inner loop whenever continueThread is set. Each entry into the inner
				// loop starts from Unavailable states, None strength and a zero counter, so the
				// first registration after a restart is reported as a fresh transition.
				while (shutdownDevice.WaitOne(5000, false) == false)
				{
					SignalStrengthType oldStrength, newStrength;
					oldStrength = newStrength = SignalStrengthType.None;
					string strNetName;
					int count;
					SMSInfo[] msgs;
					NetworkStateType oldState, newState;
					oldState = newState = NetworkStateType.Unavailable;

					NetworkStateType oldStateGPRS, newStateGPRS;
					oldStateGPRS = newStateGPRS = NetworkStateType.Unavailable;

					count = 0;
					strNetName = "";
					// One pass while registered sleeps about 3.5 seconds in total (500 ms after
					// the signal check, 500 ms twice more, 2000 ms at the end) plus modem time.
					// Unregistered passes sleep about 3 seconds, and passes on a disabled or
					// unready device sleep 2 seconds.
					while (continueThread == true)
					{
						// count picks which checks run on each pass. Registration and signal are
						// checked on passes 1, 2, 5, 10, 15 and so on (count < 3 or a multiple of
						// 5). SMS is polled on passes 4, 8, 12 and so on.
						count = count + 1;
						// Execute operations every time
						// Check again before critical sections
						if (continueThread == false) break;
						if (isReady == true && enabled == true)
						{
							try
							{
								if (count < 3 || count % 5 == 0)
								{
									// Registration queries are skipped while a user operation has
									// isCriticalActRunning set, so the poller does not queue
									// behind it on the modem lock. If the SIM is still locked,
									// break drops back to the outer loop, which retries after its
									// 5-second wait with reset state.
									if (isCriticalActRunning == false)
									{
										// Query to check if the sim is locked.
										if (isPinorPukSet == false)
											break;
										// Determine net reg state.
										newState = this.getNetRegState();
										// Once circuit and GPRS registration are both Available,
										// later passes only re-read the circuit state here. GPRS
										// state and operator name are re-read only on a fresh
										// circuit registration or while GPRS is not yet Available.
										if (newState == NetworkStateType.Available)
										{
											if (oldState == NetworkStateType.NoSignal
												|| oldState == NetworkStateType.Unavailable
												|| oldStateGPRS != NetworkStateType.Available)
											{	
												newStateGPRS = this.getGPRSRegState();
												strNetName = this.getNetworkProvider();
												// oldState becomes Available here whether or not
												// GPRS is registered. The GPRS branches below are
												// reached on this same transition and, while GPRS
												// is not yet registered, on every later poll.
												oldState = newState;
												// A GPRS Available reading is reported only when the
												// previous GPRS state was NoSignal or Unavailable,
												// so repeated Available polls raise no duplicate
												// events.
												if (newStateGPRS == NetworkStateType.Available)
												{
													if (oldStateGPRS == NetworkStateType.NoSignal
														|| oldStateGPRS == NetworkStateType.Unavailable)
													{
														oldStateGPRS = newStateGPRS;
														bugHandler.Log(LogInfoLevel.DebugMessage, "Current network name: " + strNetName, "CyreZo");
														
														// The operator name is kept while MNC and MCC are
														// blanked. Signal is reset to None, so the next RSSI
														// check raises a fresh strength event unless it also
														// reads None.
														curNetwork.Name = strNetName;
														curNetwork.MNC = "";
														curNetwork.MCC = "";
														curNetwork.SignalStrength = newStrength = oldStrength = SignalStrengthType.None;

														curNetwork.State = NetworkStateType.Available;

														//Call the event
														this.onNetworkSwitched(NetworkStatus.NetworkSwitched, "Network switched.");
														// The switch event goes out before the availability
														// event. Both are dispatched asynchronously, so the
														// 250 ms pause only spaces out when they start.
														Thread.Sleep(250);

														this.onNetworkStateChanged(NetworkStatus.NetworkStateChangeSuccessful, "Network available.", curNetwork.State);
													}
												}//GPRS IF
												else if (newStateGPRS == NetworkStateType.NoSignal
													&& oldStateGPRS == NetworkStateType.Available)
												{
													// GPRS registration is lost while circuit
													// registration remains. Network details are cleared
													// and unavailability is reported once, because
													// oldStateGPRS now holds NoSignal and this branch
													// needs Available.
													oldStateGPRS = newStateGPRS;
													curNetwork.Name = "";
													curNetwork.MNC = "";
													curNetwork.MCC = "";
													curNetwork.SignalStrength = newStrength = oldStrength = SignalStrengthType.None;
													
													curNetwork.State = NetworkStateType.NoSignal;
													//Notify the user.
													this.onNetworkStateChanged(NetworkStatus.NetworkStateChangedToUnavailable, "Network unavailable.", curNetwork.State);
												}
											}
										}
										//no signal
										else if (newState == NetworkStateType.NoSignal
												&& oldState == NetworkStateType.Available)
										{
											// Circuit registration is lost. Both remembered states
											// drop to NoSignal, so a later registration takes the
											// GPRS-query path above and reports availability
											// again.
											oldState = newState;
											oldStateGPRS = NetworkStateType.NoSignal; 
											curNetwork.Name = "";
											curNetwork.MNC = "";
											curNetwork.MCC = "";
											curNetwork.SignalStrength = newStrength = oldStrength = SignalStrengthType.None;
											
											curNetwork.State = NetworkStateType.NoSignal;
											//Notify the user.
											this.onNetworkStateChanged(NetworkStatus.NetworkStateChangedToUnavailable, "Network unavailable.", curNetwork.State);

										}
									}//Critical Act
								}
								// Signal level is polled only while the circuit side is
								// registered, on the same count schedule as the registration
								// check.
								if (oldState == NetworkStateType.Available)
								{
									{
										if (continueThread == false) break;
										Thread.Sleep(500);
										if (count < 3 || count % 5 == 0)
										{
											if (isCriticalActRunning == false)
											{
												// Check signal level
												newStrength = this.getRssi();
												//Send out notifications for signal strength changes.
												if (oldStrength != newStrength)
												{
													// Only a change from the last reported level raises
													// an event. curNetwork mirrors the level that was
													// reported.
													oldStrength = newStrength;
													curNetwork.SignalStrength = oldStrength;
													this.onSignalStrengthChanged(oldStrength);
												}
											}
										}
									}
								}
								// continueThread is rechecked around each sleep, so after
								// stopThread the pass ends within about half a second plus any
								// modem call in progress.
								if (continueThread == false) break;
								Thread.Sleep(500);


								// SMS polling runs on every fourth pass, and only while registered
								// and not blocked by a user operation. Configuration is retried
								// here until ConfigureSMS succeeds.
								if (count % 4 == 0)
								{
									if (oldState == NetworkStateType.Available)
									{
										if (isCriticalActRunning == false)
										{

											msgs = null;	
											if(smsConfigured == false)
												ConfigureSMS();
										
											// Checked again because ConfigureSMS restores the flag
											// value it found, and a user operation may have
											// started in the meantime.
											if (isCriticalActRunning == false)
											{
												if (smsConfigured == true)
												{
													if (simState.getStatus(SIMStateType.Present) == true)
													{
														//Poll for all messages,read or unread
														msgs = ReadAllSMS(SMSFlag.Delete);
														// An event fires only for a non-empty array. A null
														// result, from a lock timeout or a failed read, is
														// ignored.
														if (msgs != null)
															if (msgs.Length > 0)
																this.onSMSArrived(msgs);
								
													}
												}
											}
										}
									}
								}
								
								if (continueThread == false) break;
								Thread.Sleep(500);
							}
							catch (Exception e) 
							{
								// An exception in one pass is logged and the loop carries on with
								// its remembered states.
								bugHandler.Log(e, "CyreZo");
							}//catch
						}
						else if (isReady == true && enabled == false)
						{// Not enabled just reset the network state.
							// While the radio is disabled, remembered Available states are lowered
							// to NoSignal and strength to None, so re-enabling produces fresh
							// availability and strength events. No modem command is sent on these
							// passes.
							if (oldState == NetworkStateType.Available) oldState = NetworkStateType.NoSignal;
							if (oldStateGPRS == NetworkStateType.Available) oldStateGPRS = NetworkStateType.NoSignal;
							if (oldStrength != SignalStrengthType.None) oldStrength = SignalStrengthType.None;
							strNetName = "";
						}
					// Runs on every pass, including passes where the device is not ready, so an
					// unready device is rechecked every 2 seconds.
					Thread.Sleep(2000);
					}
				}
			}
			catch (Exception e) 
			{
				// Anything that escapes the per-pass handler, including the abort raised by
				// CloseDevice, is logged here and the thread ends.
				bugHandler.Log(e, "CyreZo");

			}//end catch
		}//end run
		/// <summary>
		/// Clears continueThread under the object lock. The thread finishes its current pass and
		/// then waits on shutdownDevice.
		/// </summary>
		private void stopThread()
		{
			try
			{
				Monitor.Enter(this);
				continueThread = false;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Must run before thrdGC79.Start so that the inner loop is entered on the thread's first
		/// 5-second wake-up.
		/// </summary>
		private void startThread()
		{
			try
			{
				Monitor.Enter(this);
				continueThread = true;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		#endregion
		#endregion
		#region Event invocation
		/// <summary>
		/// Handlers run synchronously on the caller's thread, one by one from the invocation list.
		/// An exception from one handler is logged and the rest of the list is skipped.
		/// </summary>
		private void onDeviceInitialized (int code, string message)
		{
			try
			{
				if (DeviceInitialized != null)
				{
					foreach (StateChangedDelegate sc in DeviceInitialized.GetInvocationList())
						sc(NetworkType.GPRS, code, message);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}

		/// <summary>
		/// Each handler is started with BeginInvoke on a thread-pool thread, so the caller does not
		/// wait for subscribers. Because no EndInvoke is made, handler exceptions are not seen
		/// here.
		/// </summary>
		private void onNetworkSwitched (int code, string message)
		{
			try
			{
				if (NetworkSwitched != null)
				{
					foreach (StateChangedDelegate sc in NetworkSwitched.GetInvocationList())
						sc.BeginInvoke(curNetwork.TypeOfNetwork, code, message, null, null);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}

		/// <summary>
		/// Dispatched asynchronously like onNetworkSwitched. The network type is fixed to GPRS
		/// instead of being read from curNetwork.
		/// </summary>
		private void onNetworkStateChanged (int code, string message, NetworkStateType newState)
		{
			try
			{
				if (NetworkStateChanged != null)
				{
					foreach (NetworkStateChangedDelegate sc in NetworkStateChanged.GetInvocationList())
						sc.BeginInvoke(NetworkType.GPRS, code, message, newState, null, null);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}

		/// <summary>
		/// Asynchronous like the other radio events. The Enabled setter sends None when the radio
		/// is switched off.
		/// </summary>
		private void onSignalStrengthChanged ( SignalStrengthType enNewRssi)
		{
			try
			{
				if (SignalStrengthChanged != null)
				{
					foreach (SignalStrengthDelegate rssiDelegate in SignalStrengthChanged.GetInvocationList())
						rssiDelegate.BeginInvoke(NetworkType.GPRS, enNewRssi, null, null);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}

		/// <summary>
		/// Before the byte counts are forwarded, the IP address is fetched from RAS if it is still
		/// empty or 0.0.0.0. This lets the first traffic after a connect fill in an address that
		/// was not known at connect time.
		/// </summary>
		private void onRASTrafficOccurred (NetworkType networkType, int sentbytes, int recdbytes)
		{
			try
			{
				if (curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
					rasCon.GetConnectionInfo(ref curConInfo.IPAddress);
				if (TrafficOccurred != null)
				{
					foreach (TrafficOccurredDelegate traffic in TrafficOccurred.GetInvocationList())
						traffic.BeginInvoke(curNetwork.TypeOfNetwork, sentbytes, recdbytes, null, null);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}

		/// <summary>
		/// Synchronous like onDeviceInitialized, so OpenDevice and EnterCredentials deliver SIM
		/// events to subscribers before they continue.
		/// </summary>
		private void onSIMSecurityEventOccurred (int code, string message)
		{
			try
			{
				if (SIMSecurityEventOccurred != null)
				{
					foreach (StateChangedDelegate handler in SIMSecurityEventOccurred.GetInvocationList())
						handler(curNetwork.TypeOfNetwork, code, message);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}

		/// <summary>
		/// Asynchronous. The array is passed on as the modem returned it.
		/// </summary>
		private void onSMSArrived (SMSInfo[] messages)
		{
			try
			{
				if (SMSArrived != null)
				{
					foreach (SMSArrivedDelegate newMsg in SMSArrived.GetInvocationList())
						newMsg.BeginInvoke(curNetwork.TypeOfNetwork, messages, null, null);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}

		/// <summary>
		/// The first switch tracks the link: ConnectSuccessful sets connected and reads the IP
		/// address, and any other code, Authenticating included, clears both. The second switch
		/// clears the profile for every code except ConnectSuccessful and Authenticating. For
		/// example, Connect raises Authenticating (connected false, profile kept) and then
		/// ConnectSuccessful (connected true, IP read).
		/// </summary>
		private void onConnectionStateChanged (int code, string message)
		{
			try
			{
				switch (code)
				{
					case ConnectionStatus.ConnectSuccessful:
						connected = true;
						if (this.rasCon != null)
							rasCon.GetConnectionInfo(ref curConInfo.IPAddress);
						break;
					case ConnectionStatus.DisconnectSuccessful:
					default:
						connected = false;
						curConInfo.IPAddress = "";
						break;
				}
				switch (code)
				{
					case ConnectionStatus.ConnectSuccessful:
					case ConnectionStatus.Authenticating:
						break;
					default:
						this.profileName = "";
						this.zmProfile = null;
						break;
				}
				// Handlers are called synchronously, so Connect and Disconnect return only after
				// subscribers have run.
				if (ConnectionStateChanged != null)
				{
					foreach (StateChangedDelegate connEvent in ConnectionStateChanged.GetInvocationList())
						connEvent(curNetwork.TypeOfNetwork, code, message);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
		}
		#endregion

		#region Radio level operations
		/// <summary>
		/// Enables registration reporting for circuit and GPRS, then attaches GPRS. The modem lock
		/// is held throughout with a blocking Enter, so other modem users wait about 2.5 seconds
		/// plus command time. Each command has its own try, so one failure does not skip the next.
		/// </summary>
		private void initializeForNetwork()
		{
			try
			{
				Monitor.Enter(modem);

				try
				{
					// Set up for network check
					modem.NetworkRegStatus(ATCommandType.Write, true);
					Thread.Sleep(500);
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}

				try
				{
					modem.GPRSRegStatus(ATCommandType.Write, true);
					Thread.Sleep(2000);
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}

				try
				{
					modem.AttachGPRS(ATCommandType.Write, true);
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally 
			{
				Monitor.Exit(modem);
			}
		}

		/// <summary>
		/// Returns NoSignal unless the modem answers with a Gen3Network in time. A lock timeout is
		/// logged and reads as loss of coverage to the poller, which raises an unavailability event
		/// if it last saw Available.
		/// </summary>
		private NetworkStateType getNetRegState()
		{
			object retNet = null;
			NetworkStateType netState = NetworkStateType.NoSignal; 
			bool modemAvail = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						retNet = modem.NetworkRegStatus(ATCommandType.Read, true);
					}
					else
						this.bugHandler.Log(LogInfoLevel.WarningMessage, "Unable to acquire control of modem", "CyreZo");
				}
				catch (Exception e)
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
				if (retNet != null && retNet is Gen3Network)
					netState = ((Gen3Network) retNet).State;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			return netState;
		}

		/// <summary>
		/// Same pattern as getNetRegState, but for GPRS registration and without logging a lock
		/// timeout.
		/// </summary>
		private NetworkStateType getGPRSRegState()
		{
			object retNet = null;
			NetworkStateType netState = NetworkStateType.NoSignal; 
			bool modemAvail = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						retNet = modem.GPRSRegStatus(ATCommandType.Read, true);
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
				if (retNet != null && retNet is Gen3Network)
					netState = ((Gen3Network) retNet).State;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			return netState;
		}


		/// <summary>
		/// Reads the current operator. It returns an empty string on a lock timeout or an
		/// unexpected reply, and the poller stores that string as the network name.
		/// </summary>
		private String getNetworkProvider()
		{
			object retNetworkProvider = null;
			String strNetworkProvider = "";
			bool modemAvail = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						retNetworkProvider = modem.NetworkOperator(ATCommandType.Read, "");
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
				if (retNetworkProvider != null && retNetworkProvider is Gen3Network)
					strNetworkProvider = ((Gen3Network) retNetworkProvider).Name;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			return strNetworkProvider;
		}

		/// <summary>
		/// Returns None when the modem lock is not obtained within 5 seconds. Otherwise it returns
		/// whatever modem.Rssi yields.
		/// </summary>
		private SignalStrengthType getRssi()
		{
			SignalStrengthType retVal = SignalStrengthType.None; 
			bool modemAvail = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						retVal = modem.Rssi;
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
			}
			finally
			{
				if (modemAvail == true)
					Monitor.Exit(modem);
			}
			return retVal;
		}
		
		/// <summary>
		/// Writes the PDP context for the APN and compression flags. On a lock timeout nothing is
		/// written and no error is raised, while a modem exception passes on to Connect.
		/// </summary>
		private void setPDPContext(string apn, bool dataCompression, bool headerCompression)
		{
			bool modemAvail = false;
			try
			{
				if (Monitor.TryEnter(modem, 5000))
				{
					modemAvail = true;
					modem.PDPContext(ATCommandType.Write, apn, dataCompression, headerCompression);
				}
			}
			catch (Exception e) 
			{
				throw e;
			}
			finally
			{
				if (modemAvail == true)
					Monitor.Exit(modem);
			}
		}

		/// <summary>
		/// Same as the overload above but names the context id explicitly. Connect passes 2 for one
		/// particular dial string.
		/// </summary>
		private void setPDPContext(string apn, bool dataCompression, bool headerCompression, int cid)
		{
			bool modemAvail = false;
			try
			{
				if (Monitor.TryEnter(modem, 5000))
				{
					modemAvail = true;
					modem.PDPContext(ATCommandType.Write, apn, dataCompression, headerCompression, cid);
				}
			}
			catch (Exception e) 
			{
				throw e;
			}
			finally
			{
				if (modemAvail == true)
					Monitor.Exit(modem);
			}
		}
		#endregion

		#region DevicePlugin Members
		public override event StateChangedDelegate DeviceInitialized;

		/// <summary>
		/// This opens the modem once per open/close cycle. A second call while openCalled is set
		/// just reports whether the first one succeeded. isCriticalActRunning stays set throughout,
		/// so the background loop does not poll a half-initialised device.
		/// </summary>
		public override bool OpenDevice()
		{
			bool retVal = false;
			bool devInit = retVal;
			string strIMSI;
			object retSimState;

			try
			{
				if (openCalled == true)
				{
					bugHandler.Log(LogInfoLevel.DebugMessage, "Device Already Opened", "CyreZo");
					retVal = devInit = isReady;
					return retVal;
				}
				else
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
						openCalled = true;
						isSimReady = true;
					}
					finally
					{ 
						Monitor.Exit(this);
					}
				}

				if (isReady == false)
				{
					// Each open/close cycle gets its own polling thread, shutdown event and RAS
					// connection, as CloseDevice ends and releases them.
					shutdownDevice = new ManualResetEvent(false);
					thrdGC79 = new Thread(new ThreadStart(this.runGC79Processes));
					rasCon = new RASConnection();
					rasCon.TrafficOccurred += new TrafficOccurredDelegate (this.onRASTrafficOccurred);
					curNetwork = new Gen25Network();
					curNetwork.VolumeUnit = "Bytes";
					curNetwork.TypeOfNetwork = NetworkType.GPRS;
					curNetwork.State = NetworkStateType.Unavailable;
						
					modem = new ATBasedModem();
					modem.Open(@"\\.\GCXX_CTRL0");

					// If the radio reports power off it is switched on, and enabled mirrors the
					// power state for the poller.
					enabled = modem.Power;
					if (enabled == false)
					{
						modem.Power = enabled = true;
					}

					// An empty IMSI, or a reply containing SIM FAILURE or ERROR in any case, is
					// taken as no usable SIM. Both branches then ask the modem for the PIN state.
					// A SIMStateTypes reply replaces simState entirely, which discards the flags
					// just set.
					strIMSI = modem.IMSI;
					//Check if the passed SIM is valid
					if (strIMSI == "" || strIMSI.ToUpper().IndexOf("SIM FAILURE") >= 0 || 
													strIMSI.ToUpper().IndexOf("ERROR") >= 0)
					{
						simState.setStatus(SIMStateType.Present, false);
						simState.setStatus(SIMStateType.PINEnabled, false);
						simState.setStatus(SIMStateType.PINReady, false);
						simState.setStatus(SIMStateType.PUKSent, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						retSimState = modem.Pin(ATCommandType.Read, null, null);
						// Override the simstate if we already have a sim.
						if (retSimState != null && retSimState is SIMStateTypes)
						{
							// If a PIN or PUK is demanded, subscribers hear CredentialsRequired at
							// once. The poller stays idle until EnterCredentials succeeds.
							simState = (SIMStateTypes) retSimState;
							if (simState.getStatus(SIMStateType.PINEnabled) == true ||
								simState.getStatus(SIMStateType.PUKRequired) == true)
							{
									this.onSIMSecurityEventOccurred(SecurityTypes.CredentialsRequired, "SIM locked, credentials required.");
									isPinorPukSet = false;
							}
						}
					}
					else
					{
						simState.setStatus(SIMStateType.Present, true);
						simState.setStatus(SIMStateType.PINEnabled, false);
						simState.setStatus(SIMStateType.PINReady, false);
						simState.setStatus(SIMStateType.PUKSent, false);
						simState.setStatus(SIMStateType.PUKRequired, false);

						retSimState = modem.Pin(ATCommandType.Read, null, null);
						// Override the simstate if we already have a sim.
						if (retSimState != null && retSimState is SIMStateTypes)
						{
							simState = (SIMStateTypes) retSimState;
							if (simState.getStatus(SIMStateType.PINEnabled) == true ||
								simState.getStatus(SIMStateType.PUKRequired) == true)
							{
									this.onSIMSecurityEventOccurred(SecurityTypes.CredentialsRequired, "SIM locked, credentials required.");
									isPinorPukSet = false;
							}
						}
					}
						
					this.onDeviceInitialized(DriverInitialization.Configuring, "Configuring device...");
					#region initialize the device
					
					// Extended error reporting is optional here: a failure is logged and opening
					// continues.
					try {modem.ExtendedError = true;}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
			
					modem.SetPreferredPhonebook("SM");

					// Network setup runs when the SIM needs no PIN (disabled and not ready) or the
					// PIN is already accepted (enabled and ready). Enabled but not ready means a
					// PIN is still owed, so setup waits for EnterCredentials, which runs
					// initializeForNetwork itself.
					if((simState.getStatus(SIMStateType.PINEnabled) == false && 
						simState.getStatus(SIMStateType.PINReady) == false) || 
						(simState.getStatus(SIMStateType.PINEnabled) == true && 
						simState.getStatus(SIMStateType.PINReady) == true))
					{
						isPinorPukSet = true;
						this.onDeviceInitialized(DriverInitialization.NetworkInitializing, "Searching for network...");
						this.initializeForNetwork();
					}
						
					#endregion

					// First set driver and device stuff
					if (strModelId == null || strModelId == String.Empty)
						strModelId = modem.ModelID;

					// strModelId survives CloseDevice, so a reopen reuses the model id read the
					// first time.
					device.Driver = strModelId;

					bugHandler.Log(LogInfoLevel.DebugMessage, "Beginning thread...", "CyreZo");
					// The poller starts only when the SIM state reports Present. Otherwise
					// curNetwork is rebuilt as Unavailable and no polling runs for this cycle,
					// though the unstarted thread object still exists for CloseDevice.
					if(simState.getStatus(SIMStateType.Present) == true)
					{
						this.startThread();
						thrdGC79.Start();
					}
					else
					{
						curNetwork = new Gen25Network();
						curNetwork.VolumeUnit = "Bytes";
						curNetwork.TypeOfNetwork = NetworkType.GPRS;
						curNetwork.State = NetworkStateType.Unavailable;
					}
				
					// Reaching this point marks the open as successful even when the SIM is locked
					// or absent.
					devInit = true;
					retVal = true;
				}
				else
					devInit = retVal = true;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				// The result is published here. isReady takes devInit, which is false after any
				// exception. Because openCalled stays set, later OpenDevice calls keep returning
				// false until CloseDevice resets it.
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
					isReady = devInit;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				if (isReady == true)
				{
					bugHandler.Log(LogInfoLevel.WarningMessage, "GCxx Device successfully opened.", "CyreZo");
					// Notify subscribers;
					this.onDeviceInitialized(DevicePluginStatus.DeviceCreatedSuccessful, "Device successfully opened.");
				}
			}
			return retVal;
		}
		/// <summary>
		/// Reports the device as unavailable first. Then, with isCriticalActRunning set, it
		/// disconnects any live connection, stops and joins the poller, and releases the shutdown
		/// event, the RAS connection and the modem in that order. It returns true only if every
		/// release ran, and the finally resets openCalled and isReady so the next OpenDevice runs
		/// the full setup.
		/// </summary>
		public override bool CloseDevice()
		{
			bool retVal = false;
		
			try
			{
				//inform the UI about the device state change.
				this.onNetworkStateChanged(NetworkStatus.NetworkStateChangedToUnavailable, "Device Removed", NetworkStateType.NoSignal);

				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				try
				{
					if (connected == true)
						this.Disconnect();

					if ((thrdGC79.ThreadState & System.Threading.ThreadState.Running)
						== System.Threading.ThreadState.Running)
						this.stopThread();

					// A thread that was started has left Unstarted, so only then is the shutdown
					// event set and the thread joined. The poller wakes on the event from its
					// outer wait, so 5 seconds normally suffice.
					if ((thrdGC79.ThreadState & System.Threading.ThreadState.Unstarted)
						!= System.Threading.ThreadState.Unstarted)
					{
						shutdownDevice.Set(); // thread has been created by now
						// Wait for the thread to exit. Should not take 5 seconds. 
						// Else abort.
						if (thrdGC79.Join(5000) == false)	// thread giving us trouble
						{
							bugHandler.Log(LogInfoLevel.DebugMessage, "Aborting Thread...", "CyreZo");

							// Abort is the fallback when the poller does not finish, for example
							// when it is stuck in a long modem call. A second join gives it up to
							// 5 more seconds.
							thrdGC79.Abort ();
							thrdGC79.Join(5000);
						}
						else
							bugHandler.Log(LogInfoLevel.DebugMessage, "Thread terminated normally", "CyreZo");
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				if (shutdownDevice != null)
					shutdownDevice.Close();
				rasCon.TrafficOccurred -= new TrafficOccurredDelegate (this.onRASTrafficOccurred);
				rasCon.Dispose();
				modem.Close();
				modem.Dispose();
			
				retVal = true;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
					openCalled = isReady = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}
		public override bool PauseProcess()
		{
			bool retVal = false;
			try
			{
				retVal = true;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			return retVal;
		}
		public override bool ResumeProcess()
		{
			return false;
		}
		/// <summary>
		/// Fills the device's driver, manufacturer and firmware fields from the cached identity
		/// strings, asking the modem only for those still empty. Nothing is done while another
		/// operation runs or before the device is ready. refreshing records whether this call
		/// raised isCriticalActRunning, so the finally clears only a flag it set itself.
		/// </summary>
		public override void RefreshDeviceData()
		{
			bool modemAvail = false;
			bool refreshing = false;
			try
			{
				if (isCriticalActRunning == false && isReady == true)
				{
					refreshing = true;
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
					}
					finally
					{ 
						Monitor.Exit(this);
					}
					if (device != null)
					{
						try
						{
							if (Monitor.TryEnter(modem, 5000))
							{
								modemAvail = true;
								if (strManufacturer == null || strManufacturer == String.Empty)
									strManufacturer = modem.ManufacturerID;
								if (strModelId == null || strModelId == String.Empty)
									strModelId = modem.ModelID;
								if (strRevId == null || strRevId == String.Empty)
									strRevId = modem.RevisionNumber;
								if (strSerialNo == null || strSerialNo == String.Empty)
									strSerialNo = modem.SerialNumber;
								// Blank names get a fixed label and a blank IMEI takes the serial
								// number. device is treated as a PCCardModem here.
								if (device.Name.Trim().Length == 0)
									device.Name = "Sony Ericsson";
								if (device.DescriptiveName.Trim().Length == 0)
									device.DescriptiveName = "Sony Ericsson";
								if (((PCCardModem) device).IMEINo.Trim().Length == 0)
									((PCCardModem) device).IMEINo = strSerialNo;
							}
						}
						catch (Exception e) 
						{
							bugHandler.Log(e, "CyreZo");
						}
						finally
						{
							if (modemAvail == true)
								Monitor.Exit(modem);
						}
						// These copies run even when the modem lock timed out, so they take
						// whatever is cached, possibly null.
						device.Driver = strModelId;
						device.Manufacturer = strManufacturer;
						device.Firmware = strRevId;
					}
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					if (refreshing == true)
						isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
		}
		#endregion
		#region IConnection Members
		/// <summary>
		/// Returns the live object, whose IPAddress changes as connection events arrive.
		/// </summary>
		public CurrentConnectionInfo ConnectInfo
		{
			get
			{
				return curConInfo;
			}
		}

		public event StateChangedDelegate ConnectionStateChanged;

		/// <summary>
		/// Hangs up the RAS connection, then reports DisconnectSuccessful, which clears connected,
		/// the IP address and the profile. Any exception becomes a ConnectionException with
		/// DisconnectFailed, and the finally clears isCriticalActRunning before that exception
		/// leaves.
		/// </summary>
		public bool Disconnect()
		{
			bool retVal = false;
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				rasCon.Disconnect(true);

				retVal = true;
				this.profileName = "";

				bugHandler.Log(LogInfoLevel.DebugMessage, "GCxx Device successfully disconnected.", "CyreZo");
				// Notify subscribers;
				this.onConnectionStateChanged(ConnectionStatus.DisconnectSuccessful, "Disconnected.");
			}
			catch (Exception e) 
			{
				throw new ConnectionException(ConnectionStatus.DisconnectFailed, "Cannot disconnect.", e);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Behaves exactly as Disconnect, including its exception wrapping.
		/// </summary>
		public bool AbortConnection()
		{
			return this.Disconnect();
		}//end AbortConnection

		/// <summary>
		/// Requires a Gen25NetworkProfile. Anything else, like every other failure, reaches the
		/// caller as a ConnectionException with ConnectFailed. The steps are: write the PDP
		/// context, record the profile, raise Authenticating, dial synchronously through RAS under
		/// the device name, then raise ConnectSuccessful. If dialling throws, no failure event is
		/// raised here, so connected stays false as Authenticating left it.
		/// </summary>
		public bool Connect(Profile profile)
		{
			bool retVal = false;
			Gen25NetworkProfile newProfile;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				if (!(profile is Gen25NetworkProfile))
					throw new ZMException(ConnectionStatus.IncompatibleProfile, "Incompatible profile.");

				this.zmProfile = profile;
				newProfile = (Gen25NetworkProfile) profile;

				// The dial string *99***2# selects context id 2. Any other dial string uses the
				// overload without a context id.
				if (newProfile.DialupInformation.Phone == "*99***2#")
					this.setPDPContext(newProfile.NetworkInformation.APN,
						newProfile.NetworkInformation.DataCompression,
						newProfile.NetworkInformation.HeaderCompression, 2);
				else
					this.setPDPContext(newProfile.NetworkInformation.APN,
						newProfile.NetworkInformation.DataCompression,
						newProfile.NetworkInformation.HeaderCompression);

				this.profileName = newProfile.Name;

				this.onConnectionStateChanged(ConnectionStatus.Authenticating, "Authenticating.");
				rasCon.ConnectSync(device.Name, 
					newProfile.DialupInformation, newProfile.UserCredentials);

				retVal = true;
				this.onConnectionStateChanged(ConnectionStatus.ConnectSuccessful, "Connected.");
			}
			catch (Exception e) 
			{
				throw new ConnectionException(ConnectionStatus.ConnectFailed, "Cannot connect.", e);
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}
		#endregion
		#region INetworkSelection Members
		/// <summary>
		/// Sends the operator command in Test form and expects a Network array back. It returns
		/// null if the modem lock times out or the reply has another type.
		/// </summary>
		public Network[] ScanForNetworks()
		{
			Network[] networks = null;
			object retVal = null;
			bool modemAvail = false;
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						retVal = modem.NetworkOperator(ATCommandType.Test, null);
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
				
				if (retVal != null && retVal is Network[])
					networks = (Network[]) retVal;
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}

			return networks;
		}

		public event StateChangedDelegate NetworkSelected;

		/// <summary>
		/// Returns the shared curNetwork object, which the poller and SelectNetwork update in
		/// place.
		/// </summary>
		public Network Selected
		{
			get { return curNetwork; }
		}

		/// <summary>
		/// Starts as Automatic and becomes Manual after a successful SelectNetwork.
		/// </summary>
		public NetworkSelectionMode ModeOfSelection
		{
			get { return curNetSelMode; }
			set{}
		}

		/// <summary>
		/// Only a Gen25Network is accepted. The operator is written by name, and success requires
		/// the reply's text to be exactly OK. On success the mode becomes Manual, curNetwork takes
		/// the new name and codes, and availability is announced with signal preset to Medium. Any
		/// other reply, a non-Gen25Network or a lock timeout returns false with curNetwork
		/// unchanged.
		/// </summary>
		public bool SelectNetwork(Network newNetwork)
		{
			bool retVal = false;
			object chgOper;
			bool modemAvail = false;
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				if (newNetwork is Gen25Network)
				{
					try
					{
						if (Monitor.TryEnter(modem, 5000))
						{
							modemAvail = true;
							chgOper = modem.NetworkOperator(ATCommandType.Write, ((Gen25Network) newNetwork).Name);
							if (chgOper.ToString() == "OK")
							{
								retVal = true;
								curNetSelMode = NetworkSelectionMode.Manual;
								curNetwork.MNC = ((Gen25Network) newNetwork).MNC;
								curNetwork.MCC = ((Gen25Network) newNetwork).MCC;
								curNetwork.Name = ((Gen25Network) newNetwork).Name;
								curNetwork.State = NetworkStateType.Available;
								curNetwork.SignalStrength = SignalStrengthType.Medium;
							
								this.onNetworkStateChanged(NetworkStatus.NetworkStateChangeSuccessful, "Network available.", curNetwork.State);
							}
						}
					}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
					finally
					{
						if (modemAvail == true)
							Monitor.Exit(modem);
					}
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}
		#endregion

		#region IRadio Members
		public event TrafficOccurredDelegate TrafficOccurred;

		/// <summary>
		/// Reads the state held in curNetwork. Setting it throws.
		/// </summary>
		public NetworkStateType ActiveState
		{
			get
			{
				return curNetwork.State;
			}
			set
			{
				throw new ZMException(NetworkStatus.RadioNotImplemented, "Not implemented.");
			}
		}

		public event NetworkStateChangedDelegate NetworkStateChanged;

		public bool Enabled
		{
			get
			{
				return enabled;
			}
			// Switches modem power, updating enabled only if the modem lock was won. Powering off
			// waits 2 seconds, marks curNetwork NoSignal, then raises strength None and
			// unavailability. Powering on waits 2 seconds and sends AT+COPS=0,0 (automatic
			// operator selection in the standard command set), then holds the modem lock through a
			// 7-second wait. With isCriticalActRunning also set, the poller stays off the modem
			// for roughly 9 seconds.
			set
			{
				bool modemAvail = false;
				try
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
					}
					finally
					{ 
						Monitor.Exit(this);
					}				try
					{
						if (Monitor.TryEnter(modem, 5000))
						{
							modemAvail = true;
							modem.Power = value;
							enabled = value;
						}
					}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
					finally
					{
						if (modemAvail == true)
							Monitor.Exit(modem);
					}
					if (value == false)
					{
						Thread.Sleep(2000);
						curNetwork.State = NetworkStateType.NoSignal;
						this.onSignalStrengthChanged(SignalStrengthType.None);
						Thread.Sleep(500);
						this.onNetworkStateChanged(
							NetworkStatus.NetworkStateChangedToUnavailable, 
							"Network unavailable due to power off.", curNetwork.State);
					}
					else if (value == true)
					{
						try
						{
							Thread.Sleep(2000);
							modemAvail = false;
							if (Monitor.TryEnter(modem, 5000))
							{
								modemAvail = true;
								modem.Write("AT+COPS=0,0", 4000);
							}
							Thread.Sleep(7000);
						}
						catch (Exception e) 
						{
							bugHandler.Log(e, "CyreZo");
						}
						finally
						{
							if (modemAvail == true)
								Monitor.Exit(modem);
						}
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = false;
					}
					finally
					{ 
						Monitor.Exit(this);
					}
				}
			}
		}

		/// <summary>
		/// Exposes the live SIM state object. OpenDevice may replace it with the object the modem
		/// returns, so a reference taken earlier does not see later changes.
		/// </summary>
		public SIMStateTypes SIMStatus
		{
			get
			{
				return simState;
			}
			set
			{
				simState = value;
			}
		}

		public event StateChangedDelegate SIMSecurityEventOccurred;

		/// <summary>
		/// Turns the SIM PIN lock on or off with the given PIN. On success PINEnabled and PINReady
		/// both take the requested value and both PUK flags are cleared. A failed attempt to enable
		/// clears all four flags, while a failed attempt to disable leaves them unchanged. A lock
		/// timeout counts as failure.
		/// </summary>
		public bool EnableCredentials(bool enabled, string pinValue)
		{
			bool retVal, modemAvail;
			retVal = modemAvail = false;
			
			
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						modem.SetSIMLock(pinValue, enabled);
						retVal = true;
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
				
				// set SIM Status.
				if (retVal == true)
				{
					if (enabled == true)
					{
						simState.setStatus(SIMStateType.PINEnabled, true);
						simState.setStatus(SIMStateType.PINReady, true);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.PUKSent, false);
					}
					else
					{
						simState.setStatus(SIMStateType.PINEnabled, false);
						simState.setStatus(SIMStateType.PINReady, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.PUKSent, false);
					}
				}
				else
				{
					if (enabled == true)
					{
						simState.setStatus(SIMStateType.PINEnabled, false);
						simState.setStatus(SIMStateType.PINReady, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.PUKSent, false);
					}
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}
		/// <summary>
		/// Sends the PUK together with a new PIN when PUKRequired is set, otherwise the PIN when
		/// PINEnabled is set. With neither flag set nothing is sent and false is returned.
		/// </summary>
		public bool EnterCredentials(string currentPINPUK, string newPIN)
		{
			bool retVal, modemAvail;
			retVal = modemAvail = false;
			
			bool pukSent = false;
			object sendStatus;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				sendStatus = null;
				if (simState.getStatus(SIMStateType.PUKRequired) == true)
				{
					try
					{
						if (Monitor.TryEnter(modem, 5000))
						{
							modemAvail = true;
							sendStatus = modem.Pin(ATCommandType.Write, currentPINPUK, newPIN);
							pukSent = true;
						}
					}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
					finally
					{
						if (modemAvail == true)
							Monitor.Exit(modem);
					}

				}
				else if (simState.getStatus(SIMStateType.PINEnabled) == true)
				{
					try
					{
						if (Monitor.TryEnter(modem, 5000))
						{
							modemAvail = true;
							sendStatus = modem.Pin(ATCommandType.Write, currentPINPUK, null);
							pukSent = false;
						}
					}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
					finally
					{
						if (modemAvail == true)
							Monitor.Exit(modem);
					}
				}
			
				
				// A reply containing OK marks the PIN enabled and ready, and also sets PUKSent
				// after a PUK. Any other reply marks the PIN enabled but not ready. A null reply,
				// from a lock timeout or an exception, changes nothing.
				if (sendStatus != null)
					if (sendStatus.ToString().IndexOf("OK") >= 0)
					{
						retVal = true;
						if (pukSent == false)
						{
							//update the simstate
							simState.setStatus(SIMStateType.PINEnabled, true);
							simState.setStatus(SIMStateType.PINReady, true);
							simState.setStatus(SIMStateType.PUKRequired, false);
							simState.setStatus(SIMStateType.PUKSent, false);
						}
						else
						{
							//update the simstate
							simState.setStatus(SIMStateType.PINEnabled, true);
							simState.setStatus(SIMStateType.PINReady, true);
							simState.setStatus(SIMStateType.PUKRequired, false);
							simState.setStatus(SIMStateType.PUKSent, true);
						}
					}
					else // pin not set
					{
						//update the simstate
						simState.setStatus(SIMStateType.PINEnabled, true);
						simState.setStatus(SIMStateType.PINReady, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.PUKSent, false);
					}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}

			// The network is set up and the device marked ready only after success, outside the
			// flag section. Setting isPinorPukSet lets the poller reach its registration checks,
			// and subscribers receive CredentialsMatchSent synchronously.
			if (retVal == true)
			{
				this.initializeForNetwork();
				isReady = true;
				isPinorPukSet = true;
				this.onSIMSecurityEventOccurred(SecurityTypes.CredentialsMatchSent, "Credentials Matched");
			}

			return retVal;
		}
		/// <summary>
		/// Returns true once ChangePIN returns without an exception. simState is not touched.
		/// </summary>
		public bool ChangeCredentials(string currentPIN, string newPIN)
		{
			bool retVal, modemAvail;
			retVal = modemAvail = false;
			
			
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						modem.ChangePIN(currentPIN, newPIN);
						retVal = true;
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}

		public event SignalStrengthDelegate SignalStrengthChanged;
		#endregion
		#region ISwitchableNetwork Members
		public bool SwitchNetwork(NetworkType newNetworkType)
		{
			throw new ZMException(NetworkStatus.NetworkUnsupported, "Not implemented.");
		}

		public NetworkType ActiveType
		{
			get
			{
				return NetworkType.GPRS;
			}
		}

		public event StateChangedDelegate NetworkSwitched;
		#endregion
		#region ISMS Members
		public bool DeleteSMS(int index)
		{
			throw new ZMException(SMSStatus.SMSNotImplemented, "Delete SMS not implemented.");
		}

		/// <summary>
		/// Reading Settings runs ConfigureSMS when needed, so the service centre number is loaded
		/// on first access.
		/// </summary>
		public SMSSettings Settings
		{
			get
			{
				if (smsConfigured == false)
					this.ConfigureSMS();
				return smsConfig;
			}
			// Writes the service centre number to the modem, and keeps value as the settings
			// object only if the modem lock was won. smsConfigured is left as it is.
			set
			{
				bool modemAvail = false;
				try
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = true;
					}
					finally
					{ 
						Monitor.Exit(this);
					}
				

					try
					{
						if (Monitor.TryEnter(modem, 5000))
						{
							modemAvail = true;
							modem.ServiceCentreNo = value.ServiceCentreNo;
							smsConfig = value;
						}
					}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
					finally
					{
						if (modemAvail == true)
							Monitor.Exit(modem);
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					Monitor.Enter(this);
					try
					{
						isCriticalActRunning = false;
					}
					finally
					{ 
						Monitor.Exit(this);
					}
				}
			}
		}

		public bool DeleteAllSMS(int index, SMSFlag flagValue)
		{
			throw new ZMException(SMSStatus.SMSNotImplemented, "Delete all SMS not implemented.");
		}

		/// <summary>
		/// Runs until it succeeds once: reads the service centre number, switches the modem to PDU
		/// mode and selects the SM store. TryEnter here has no timeout, so a busy modem yields
		/// ERROR at once and a later caller retries. A number containing ERROR or CSCA counts as a
		/// failed read; for example, ERROR from a busy modem leaves ServiceCentreNo empty and
		/// smsConfigured false.
		/// </summary>
		public bool ConfigureSMS()
		{
			bool retVal, modemAvail, wasCriticalActRunning;
			retVal = modemAvail = wasCriticalActRunning = false;
			
			try
			{
				Monitor.Enter(this);
				try
				{
					wasCriticalActRunning = isCriticalActRunning;
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				if (smsConfigured == false)
				{
					try
					{
						if (Monitor.TryEnter(modem))
						{
							modemAvail = true;
							smsConfig.ServiceCentreNo = modem.ServiceCentreNo;
							modem.IsPDU = true;
							modem.SetPreferredStore("SM");
						}
						else
							smsConfig.ServiceCentreNo = "ERROR";
					}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
					finally
					{
						if (modemAvail == true)
							Monitor.Exit(modem);
					}

					if (smsConfig.ServiceCentreNo.IndexOf("ERROR") >= 0
						|| smsConfig.ServiceCentreNo.IndexOf("CSCA") >= 0)
					{
						smsConfig.ServiceCentreNo = "";
						retVal = smsConfigured = false;
					}
					else
						retVal = smsConfigured = true;
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					// A caller such as SendSMS keeps its own operation marked as running.
					isCriticalActRunning = wasCriticalActRunning;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}

		public SMSInfo ReadSMS(int index)
		{
			throw new ZMException(SMSStatus.SMSNotImplemented, "Delete all SMS not implemented.");
		}

		public int SendSMS(SMSInfo newMessage)
		{
			throw new ZMException(SMSStatus.SMSNotImplemented, "Delete all SMS not implemented.");
		}

		/// <summary>
		/// Configures SMS first when needed, then sends in one modem call. It returns the modem's
		/// result, or 0 when SMS is not configured, the lock times out or sending throws.
		/// </summary>
		public int SendSMS(string newSMS)
		{
			int retVal = 0;
			bool modemAvail = false;
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			
				if (smsConfigured == false)
					this.ConfigureSMS();

				try
				{
					if (smsConfigured == true && Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						retVal = modem.SendMessage(newSMS);
					}
					else
						retVal = 0;
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Unlike the other public operations it leaves isCriticalActRunning alone; the poller
		/// calls it after checking that flag itself. Returns null on a lock timeout or error.
		/// </summary>
		public SMSInfo[] ReadAllSMS(SMSFlag flagValue)
		{
			SMSInfo[] retVal = null;
			bool modemAvail = false;
			try
			{
				if (Monitor.TryEnter(modem, 5000))
				{
					modemAvail = true;
					retVal = modem.ReadAllSMS(true, true, true);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				if (modemAvail == true)
					Monitor.Exit(modem);
			}
			return retVal;
		}

		/// <summary>
		/// Matches ConfigureSMS, which puts the modem into PDU mode.
		/// </summary>
		public bool SupportsPDU
		{
			get
			{
				return true;
			}
		}

		public event SMSArrivedDelegate SMSArrived;
		#endregion
		#region IPhonebook Members
		/// <summary>
		/// Returns the modem's answer for switching the phonebook store, or false on a lock timeout
		/// or error.
		/// </summary>
		public bool SetActiveMemory(string memory)
		{
			bool retVal, modemAvail;
			retVal = modemAvail = false;
			

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						retVal = modem.SetPreferredPhonebook(memory);
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Queries the used and total locations of the phonebook. After a lock timeout the result
		/// still comes back, with both counts zero. The first result is cached in pbookSummary for
		/// GetEntries, and later calls leave that cache as it is.
		/// </summary>
		public PhonebookMemory GetMemorySettings()
		{
			PhonebookMemory retVal = null;
			string storage;
			Int32 used, total;
			bool modemAvail;

			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				storage = "";
				used = total = 0;
				modemAvail = false;
				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						modem.GetPreferredPhonebook(phoneBook, ref used, ref total);
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
				retVal = new PhonebookMemory(storage, used, total);
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			if (pbookSummary == null)
				pbookSummary = retVal;
			return retVal;
		}

		/// <summary>
		/// Returns true once WriteEntry returns without an exception, and false on a lock timeout.
		/// </summary>
		public bool SaveEntry(PhonebookEntry newEntry)
		{
			bool retVal, modemAvail;
			retVal = modemAvail = false;
			
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						modem.WriteEntry(newEntry);
						retVal = true;
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}

		public bool DeleteEntry(int index)
		{
			return true;
		}

		/// <summary>
		/// Reads as many entries as the cached total location count. If no summary is cached, it
		/// fetches one first while still holding the modem lock. Monitor locks are re-entrant, so
		/// the TryEnter inside GetMemorySettings succeeds on this thread. Returns null on a lock
		/// timeout or when no summary can be obtained.
		/// </summary>
		public PhonebookCollection GetEntries()
		{
			PhonebookCollection retVal = null;
			bool modemAvail = false;
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						if (pbookSummary == null)
							this.GetMemorySettings();
						if (pbookSummary != null)
							retVal = modem.ReadEntries(pbookSummary.TotalLocations);
						else
							bugHandler.Log(LogInfoLevel.WarningMessage, "Unable to retieve phonebook memory settings.", "CyreZo");
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}

		#endregion

		#region IBandSelection Members
		// This is currently GSM standard.
		public BandsCollection SupportedBands
		{
			// Built once and cached in bands. The band query's reply is trimmed to its last
			// character, which becomes the selected value; the default of 4 (Auto) stays when the
			// reply is too short or that character is not a digit. For example, a reply ending in
			// 1 selects DCS 1800, while a digit above 4 leaves no band selected.
			get
			{
				string ebse;
				int selectedBandValue;
				bool modemAvail = false;

				ebse = "";
				if(this.bands == null)
				{
					selectedBandValue = 4;
					try
					{
						Monitor.Enter(this);
						try
						{
							isCriticalActRunning = true;
						}
						finally
						{ 
							Monitor.Exit(this);
						}

						try
						{
							if (Monitor.TryEnter(modem, 5000))
							{
								modemAvail = true;
								ebse = modem.Write("AT*EBSE?");
							}
						}
						catch (Exception e) 
						{
							bugHandler.Log(e, "CyreZo");
						}
						finally
						{
							if (modemAvail == true)
								Monitor.Exit(modem);
						}
						if(ebse.Trim().Length > 1)
						{
							ebse = ebse.Substring(ebse.Length-1, 1);
							try
							{
								selectedBandValue = int.Parse(ebse);
							}
							catch{}
						}
					}
					catch (Exception e) 
					{
						bugHandler.Log(e, "CyreZo");
					}
					finally
					{
						Monitor.Enter(this);
						try
						{
							isCriticalActRunning = false;
						}
						finally
						{ 
							Monitor.Exit(this);
						}
					}
					this.bands = new BandsCollection();
					this.bands.Add(new Band("GSM 900", 0, selectedBandValue == 0));
					this.bands.Add(new Band("DCS 1800", 1, selectedBandValue == 1));
					this.bands.Add(new Band("Dual Band", 2, selectedBandValue == 2));
					this.bands.Add(new Band("PCS 1900", 3, selectedBandValue == 3));
					this.bands.Add(new Band("Auto", 4, selectedBandValue == 4));
				}
				return this.bands;
			}
		}

		/// <summary>
		/// Returns the first band marked Selected, or a blank band with value 0 and not selected
		/// when none is. Reads the cache built by SupportedBands.
		/// </summary>
		public Band ActiveBand
		{
			get
			{
				Band retVal = new Band("", 0, false);
				for (int i = 0; i < bands.Count; i++)
				{
					if(bands[i].Selected == true)
					{
						retVal = bands[i];
						break;
					}
				}
				return retVal;
			}
		}

		/// <summary>
		/// Sends the band-set command with the band's value. Success needs a reply longer than one
		/// character that contains OK. Only then is the cache from SupportedBands updated: the band
		/// whose value matches is marked selected and every other band is cleared.
		/// </summary>
		public bool SelectBand(Band newBand)
		{
			bool retVal = false;
			string ebse = "";
			int i;
			bool modemAvail = false;
			try
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = true;
				}
				finally
				{ 
					Monitor.Exit(this);
				}

				try
				{
					if (Monitor.TryEnter(modem, 5000))
					{
						modemAvail = true;
						ebse = modem.Write("AT*EBSE=" + newBand.Value.ToString());
					}
				}
				catch (Exception e) 
				{
					bugHandler.Log(e, "CyreZo");
				}
				finally
				{
					if (modemAvail == true)
						Monitor.Exit(modem);
				}
				if(ebse.Trim().Length > 1)
					if(ebse.IndexOf("OK") >= 0)
						retVal = true;
			
				if(retVal == true)
				{
					for (i = 0; i < bands.Count; i++)
					{
						if(bands[i].Value == newBand.Value)
						{
							retVal = true;
							bands[i].Selected = true;
						}
						else
							bands[i].Selected = false;
					}
				}
			}
			catch (Exception e) 
			{
				bugHandler.Log(e, "CyreZo");
			}
			finally
			{
				Monitor.Enter(this);
				try
				{
					isCriticalActRunning = false;
				}
				finally
				{ 
					Monitor.Exit(this);
				}
			}
			return retVal;
		}
		#endregion
	}
}
