/*
 * Wraps the document reader API for the rest of the core: it starts the reader on a one-second
 * timer, marshals the reader's data, event, error and certificate callbacks onto the thread that
 * built it, and turns them into status updates, panel notifications and feature-manager data.
 * Reader states are mapped both ways between the application's ReaderState and the reader's own,
 * and the first working state after start-up fires the init callback once. Settings changes are
 * queued as callbacks and applied together on commit. When saving is on, images, code lines and
 * binary blocks go to a set folder, either under fixed names or prefixed with a shared save index.
 */
namespace ReaderExpoCore.Source.Reader
{
	//System libraries
	using ReaderExpoCore.Source.FloatingPanel;
	using ReaderExpoCore.Source.Interface;
	using ReaderExpoCore.Source.Utils;
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Timers;
	using System.Windows.Forms;
	using Microsoft.Win32;
	//MMMReaderApi
	using MMM.Readers;
	using MMM.Readers.FullPage;
	using MMM.Readers.Modules.RF;

	public sealed class ReaderManager
	{
		//private declarations
		#region [Members: Private]
		ReaderState prLastReaderState;
		/// <summary>
		/// True from Initialise until the init callback has fired, so the callback runs at most
		/// once per Initialise call.
		/// </summary>
		bool prInitialising;
		/// <summary>
		/// Snapshot taken by StoreSettings when processing stops, before ClearSettings changes the
		/// reader's settings.
		/// </summary>
		ReaderSettings prSavedSettings;
		/// <summary>
		/// Hidden control created on the constructing thread; its Invoke moves reader callbacks
		/// from the reader's threads onto that thread.
		/// </summary>
		Control prThreadHelper;
		InitCallback prInitCallback;
		/// <summary>
		/// Set once by Deinitialise; every callback and most public methods check it and do nothing
		/// afterwards.
		/// </summary>
		bool prIsDestructing;
		/// <summary>
		/// Set by ErrorEventHandler on any SeriousError; no method here resets it, so it blocks
		/// state changes and settings work for the rest of the object's life.
		/// </summary>
		bool prHasSeriousError;

		/// <summary>
		/// Pending edits to the reader settings, applied in FIFO order by CommitSettingChanges.
		/// </summary>
		Queue<SettingsChangeCallback> prSettingsChangeQueue;
		#endregion

		/// <summary>
		/// Save mode set by EnableSaveImages: DoNotSave turns off all three save handlers, SaveLast
		/// overwrites fixed names, and any other value writes index-prefixed files.
		/// </summary>
		SaveImages prSaveImages;
		String prSaveImagesPath;

		/// <summary>
		/// State recorded on system suspend and restored on resume; it starts as Enabled, so a
		/// resume without an earlier suspend asks for Enabled.
		/// </summary>
		MMM.Readers.FullPage.ReaderState prPreviousState = MMM.Readers.FullPage.ReaderState.Enabled;

		//constructor
		public ReaderManager(InitCallback aInitCallback)
		{
			prSettingsChangeQueue = new Queue<SettingsChangeCallback>();
			prInitCallback = aInitCallback;
			ErrorManager errorManager = ErrorManager.Instance;
			// Subscribed before anything else so a serious error raised during start-up already
			// sets prHasSeriousError.
			errorManager.ErrorEvent += new ReaderExpoCore.Source.Utils.ErrorEventHandler(ErrorEventHandler);

			prHasSeriousError = false;
			// Sent while the core may not exist yet; SendReaderStatus swallows the not-initialised
			// warning only for Shutdown, so this call stays quiet.
			SendReaderStatus(ReaderState.Shutdown);
			prIsDestructing = false;

			prThreadHelper = new Control();
			// Forces the window handle to exist now, on this thread, so that InvokeRequired and
			// Invoke on it work when reader callbacks arrive from other threads.
			prThreadHelper.CreateControl();

			Initialise();
		}
		~ReaderManager()
		{
			Deinitialise();
		}

		//public
		//events
		public Action<ReaderSettings> OnSettingsCommitted
		{
			get;
			set;
		}


		#region [Methods: Public ]
		/// <summary>
		/// Returns at once; the reader is started one second later on a thread-pool thread by a
		/// one-shot timer, and success is reported through the init callback, not a return value.
		/// </summary>
		public void Initialise()
		{
			this.prInitialising = true;
			var initializationTimer = new System.Timers.Timer(1000);
			initializationTimer.AutoReset = false;
			initializationTimer.Elapsed += this.DoInitialise;
			initializationTimer.Enabled = true;
		}

		/// <summary>
		/// Elapsed handler of the one-shot timer, run on a thread-pool thread. All four callbacks
		/// passed to the reader are the thread-helper versions, so every later reader callback is
		/// first moved onto the helper control's thread.
		/// </summary>
		private void DoInitialise(object aSender, ElapsedEventArgs aEventArgs)
		{
			try
			{
				this.SendReaderStatus(ReaderState.Initialising);
				Microsoft.Win32.SystemEvents.PowerModeChanged +=
					new PowerModeChangedEventHandler(OnPowerModeChanged);

				Reader.SetState(MMM.Readers.FullPage.ReaderState.Asleep, true);
				ErrorCode result = Reader.Initialise(
					new DataDelegate(DataCallbackThreadHelper),
					new EventDelegate(EventCallbackThreadHelper),
					new ErrorDelegate(ErrorCallbackThreadHelper),
					new CertificateDelegate(CertificateCallbackThreadHelper),
					true,
					false);
				// A failing start-up code goes to the error manager as a reader error; an
				// exception is raised as a SeriousError, which also sets prHasSeriousError through
				// ErrorEventHandler.
				if (result != ErrorCode.None)
					ErrorManager.Instance.FireReaderError(result, result.ToString());
			}
			catch (Exception ex)
			{
				ErrorManager.Instance.FireError(MessageLevel.SeriousError, ex.Message, ex);
			}
		}

		public void Deinitialise()
		{
			// The flag is set before the one-second wait so callbacks that arrive during the wait
			// are already dropped by their own checks; a second call, including the one from the
			// finalizer, does nothing.
			if (!prIsDestructing)
			{
				prIsDestructing = true;
				System.Threading.Thread.Sleep(1000);//wait for 1 second
				Reader.Shutdown();
				ErrorManager errorManager = ErrorManager.Instance;
				errorManager.ErrorEvent -= new ReaderExpoCore.Source.Utils.ErrorEventHandler(ErrorEventHandler);
			}
		}

		public void MrzCorrection(ref string aMrzLine1, ref string aMrzLine2, ref string aMrzLine3, Int32 aLineCount)
		{
		}

		/// <summary>
		/// Asks for plugin names by index until the reader returns an empty name, turning each one
		/// off; for example with two plugins, indexes 0 and 1 are disabled and index 2 ends the
		/// loop.
		/// </summary>
		public void DisableAllPlugins()
		{
			int index = 0;
			String pluginName = "";
			bool loop = true;

			while (loop == true)
			{
				Reader.GetPluginName(ref pluginName, index);
				index++;
				if (pluginName == "")
					loop = false;
				else
					Reader.EnablePlugin(pluginName, false);
			}
		}

		public void ForceRead()
		{
			Reader.SetState(MMM.Readers.FullPage.ReaderState.Enabled, true);
		}

		public void EnableSaveImages(SaveImages aSaveImages)
		{
			prSaveImages = aSaveImages;
		}

		public void SetSaveImageLocation(String aPath)
		{
			prSaveImagesPath = aPath;
		}

		/// <summary>
		/// Handler on the shared error manager; only SeriousError messages matter here, and once
		/// seen they are never cleared.
		/// </summary>
		public void ErrorEventHandler(ReaderExpoCore.Source.Utils.ErrorEventArgs errorEventArgs)
		{
			if (errorEventArgs.MessageLevel == MessageLevel.SeriousError)
				prHasSeriousError = true;
		}

		/// <summary>
		/// The state is recorded before delivery, so prLastReaderState changes even when the core
		/// cannot be told.
		/// </summary>
		public void SendReaderStatus(ReaderState pStatus)
		{
			prLastReaderState = pStatus;
			try
			{
				CoreManager coreMgr = CoreManager.Instance;
				coreMgr.InterfaceCallback(new InterfaceEventArgs(TaskType.ReaderStatus, pStatus));
			}
			catch (CoreNotInitialisedException cnie)
			{
				if (pStatus != ReaderState.Shutdown)
					ErrorManager.Instance.FireError(MessageLevel.Warning, "Unable to set status because the core is not initialised", cnie);
			}
		}

		/// <summary>
		/// Maps the four supported application states onto the reader's own; any other requested
		/// value only raises a warning. A serious error turns every request into an Error status
		/// instead of a reader call.
		/// </summary>
		public void ChangeReaderState(ReaderState pState)
		{
			if (prIsDestructing)
				return;
			if (prHasSeriousError)
			{
				SendReaderStatus(ReaderState.Error);
				return;
			}
			MMM.Readers.FullPage.ReaderState rptState;
			if (pState == ReaderState.Enabled)
				rptState = MMM.Readers.FullPage.ReaderState.Enabled;
			else if (pState == ReaderState.Disabled)
				rptState = MMM.Readers.FullPage.ReaderState.Disabled;
			else if (pState == ReaderState.Asleep)
				rptState = MMM.Readers.FullPage.ReaderState.Asleep;
			else if (pState == ReaderState.Suspended)
				rptState = MMM.Readers.FullPage.ReaderState.Suspended;
			else
			{
				ErrorManager.Instance.FireError(MessageLevel.Warning, "Unable to change reader to requested state.", pState.ToString());
				return;
			}

			ErrorCode result = Reader.SetState(rptState, true);
			if (result != ErrorCode.None)
				ErrorManager.Instance.FireError(MessageLevel.MinorError, "An error has occured while trying to set the reader state.", result.ToString());
		}

		/// <summary>
		/// Callbacks are only stored here; nothing reaches the reader until CommitSettingChanges
		/// runs.
		/// </summary>
		public void EnqueueSettingsChangeRequest(SettingsChangeCallback aCallback)
		{
			if (prIsDestructing)
				return;
			prSettingsChangeQueue.Enqueue(aCallback);
		}

		public void SaveCurrentSettings()
		{
			if (prIsDestructing)
				return;
			Reader.SaveSettings();
		}

		/// <summary>
		/// Reads the current reader settings once, lets each queued callback edit that one copy by
		/// ref in queue order, then writes it back in a single update. The queue is emptied even
		/// when the update fails, but left intact when commit is refused. Subscribers hear about it
		/// only on success.
		/// </summary>
		public bool CommitSettingChanges()
		{
			bool retVal = true;
			if (prIsDestructing || prHasSeriousError)
			{
				ErrorManager.Instance.FireError(MessageLevel.MinorError, "Could not commit setting changes to the reader.", null);
				retVal = false;
			}
			else
			{
				ReaderSettings settings;
				Reader.GetSettings(out settings);
				while (prSettingsChangeQueue.Count > 0)
					prSettingsChangeQueue.Dequeue()(ref settings);
				retVal = Reader.UpdateSettings(settings) == ErrorCode.None;
                if (retVal && OnSettingsCommitted != null)
                {
                    OnSettingsCommitted(settings);
                }
			}
			return retVal;
		}

		/// <summary>
		/// Entry point given to the reader for data; if called off the helper thread it blocks
		/// until DataCallback finishes there, and any exception from that call is raised as a
		/// MinorError.
		/// </summary>
		public void DataCallbackThreadHelper(DataType pDataType, object pData)
		{
			if (prIsDestructing)
				return;
			if (prThreadHelper.InvokeRequired)
			{
				try
				{
					prThreadHelper.Invoke(new DataDelegate(DataCallback), new object[] { pDataType, pData });
				}
				catch (Exception ex)
				{
					ErrorManager.Instance.FireError(MessageLevel.MinorError, ex.Message, ex);
				}
			}
			else
				DataCallback(pDataType, pData);
		}

		/// <summary>
		/// Every data item passes through all three save handlers first, each of which ignores
		/// types it does not know. Then DocPresent goes to the interface as read progress,
		/// ScanOffInternalUse is dropped, and every other type goes to the feature manager.
		/// </summary>
		public void DataCallback(DataType aDataType, object aData)
		{
			if (prIsDestructing)
				return;

			HandleSaveImages(aDataType, aData);
			HandleSaveTextFiles(aDataType, aData);
			HandleSaveBinaryFiles(aDataType, aData);

			if (aDataType == DataType.DocPresent)
			{
				CoreManager coreMgr = CoreManager.Instance;
				coreMgr.InterfaceCallback(new InterfaceEventArgs(TaskType.ReadProgress, aData));
			}
			else if (aDataType != DataType.ScanOffInternalUse)
				CoreManager.Instance.FeatureManager.ProcessData(new ReaderData(aDataType, aData));
		}

		/// <summary>
		/// Unlike the data helper, an exception thrown by EventCallback on the helper thread is not
		/// caught here.
		/// </summary>
		public void EventCallbackThreadHelper(EventCode pEventType)
		{
			if (prIsDestructing)
				return;
			if (prThreadHelper.InvokeRequired)
				prThreadHelper.Invoke(new EventDelegate(EventCallback), new object[] { pEventType });
			else
				EventCallback(pEventType);
		}

		/// <summary>
		/// Turns reader events into settings work, panel-manager notifications and status updates;
		/// every event that gets past the destructing check is also forwarded to the interface as a
		/// ReaderEvent at the end.
		/// </summary>
		public void EventCallback(EventCode aEventType)
		{
			if (prIsDestructing)
				return;
			switch (aEventType)
			{
				case EventCode.ProcessingStopped:
					// Order matters: the current settings are snapshotted before ClearSettings
					// overwrites the data-to-send fields.
					StoreSettings();
					ClearSettings();
					break;
				case EventCode.StartOfPlugins:
					DisableAllPlugins();
					break;
				case EventCode.StartOfPluginProcessing:
					foreach (var panelManager in CoreManager.Instance.PanelManager)
						panelManager.Value.OnStartOfPlugins();
					break;
				// Reads the reader's actual state rather than trusting the event, then maps it
				// onto an application status.
				case EventCode.ReadernMode_Changed:
					{
						MMM.Readers.FullPage.ReaderState state = MMM.Readers.FullPage.Reader.GetState();

						// The init callback fires only when the last status sent was Shutdown,
						// start-up is still pending, and the reader has reached Asleep, Disabled,
						// Enabled or Suspended. Because the reader's Initialising state is
						// reported as Shutdown below, prLastReaderState stays Shutdown until the
						// first working state arrives.
						if (prLastReaderState == ReaderState.Shutdown)
						{
							if (state == MMM.Readers.FullPage.ReaderState.Asleep || state == MMM.Readers.FullPage.ReaderState.Disabled
								|| state == MMM.Readers.FullPage.ReaderState.Enabled || state == MMM.Readers.FullPage.ReaderState.Suspended)
							{
								if (this.prInitialising == true)
								{
									this.prInitCallback();
									this.prInitialising = false;
								}
							}
						}

						switch (state)
						{
							case MMM.Readers.FullPage.ReaderState.Shutdown:
								SendReaderStatus(ReaderState.Shutdown);
								break;
							case MMM.Readers.FullPage.ReaderState.Enabled:
								SendReaderStatus(ReaderState.Enabled);
								break;
							case MMM.Readers.FullPage.ReaderState.Disabled:
								SendReaderStatus(ReaderState.Disabled);
								break;
							case MMM.Readers.FullPage.ReaderState.Asleep:
								SendReaderStatus(ReaderState.Asleep);
								break;
							// The reader's Processing state is shown as ReadingData, and both
							// Error and FatalError collapse into one Error status.
							case MMM.Readers.FullPage.ReaderState.Processing:
								SendReaderStatus(ReaderState.ReadingData);
								break;
							case MMM.Readers.FullPage.ReaderState.Error:
								SendReaderStatus(ReaderState.Error);
								break;
							case MMM.Readers.FullPage.ReaderState.FatalError:
								SendReaderStatus(ReaderState.Error);
								break;
							case MMM.Readers.FullPage.ReaderState.Initialising:
								SendReaderStatus(ReaderState.Shutdown);
								break;
							case MMM.Readers.FullPage.ReaderState.Suspended:
								SendReaderStatus(ReaderState.Suspended);
								break;
						}
						break;
					}

				case EventCode.DocumentPresent:
					foreach (var panelManager in CoreManager.Instance.PanelManager)
						panelManager.Value.OnDocFound();
					break;
				// When saving all images, the shared LastSaveImagesIndex is advanced here; the
				// iterative save methods read it to prefix file names, so later files get a new
				// number.
				case EventCode.DocumentOutOfPosition:
					{
						CoreManager coreMgr = CoreManager.Instance;
						foreach (var panelManager in CoreManager.Instance.PanelManager)
						{
							panelManager.Value.OnStartOfDocumentData();
							if ((SaveImages)coreMgr.GetConfig(ConfigSetting.SaveImages) == SaveImages.SaveAll)
							{
								// set the save index. 
								coreMgr.SetConfig(ConfigSetting.LastSaveImagesIndex, (Int32)coreMgr.GetConfig(ConfigSetting.LastSaveImagesIndex) + 1);
							}
						}
						break;
					}
				case EventCode.DocumentWillFeed:
					foreach (var panelManager in CoreManager.Instance.PanelManager)
						panelManager.Value.OnEndOfDocumentData();
					break;
				case EventCode.DataStarted:
					foreach (var panelManager in CoreManager.Instance.PanelManager)
						panelManager.Value.OnStartOfSwipeData();
					break;
				case EventCode.DataEnded:
					foreach (var panelManager in CoreManager.Instance.PanelManager)
						panelManager.Value.OnEndOfSwipeData();
					break;
				// RFComplete and GetUHFDataComplete both end in the same OnUHFComplete
				// notification.
				case EventCode.RFComplete:
					foreach (var panelManager in CoreManager.Instance.PanelManager)
						panelManager.Value.OnUHFComplete();
					break;
				case EventCode.GetUHFDataComplete:
					foreach (var panelManager in CoreManager.Instance.PanelManager)
						panelManager.Value.OnUHFComplete();
					break;
			}

			CoreManager.Instance.InterfaceCallback(new InterfaceEventArgs(TaskType.ReaderEvent, aEventType));
		}

		public void ErrorCallbackThreadHelper(ErrorCode aErrorCode, String aErrorMessage)
		{
			if (prIsDestructing)
				return;
			if (prThreadHelper.InvokeRequired)
			{
				prThreadHelper.Invoke(new ErrorDelegate(ErrorCallback), new object[] { aErrorCode, aErrorMessage });
			}
			else
				ErrorCallback(aErrorCode, aErrorMessage);
		}

		/// <summary>
		/// InvalidDevice gets a fixed user-facing message in place of the reader's text; every
		/// other code passes its own message through.
		/// </summary>
		public void ErrorCallback(ErrorCode aErrorCode, String aErrorMessage)
		{
			if (prIsDestructing)
				return;
			if (aErrorCode == ErrorCode.InvalidDevice)
				aErrorMessage = "No Reader was detected, if one is attached to your system, please check it has been powered on.";
			ErrorManager.Instance.FireReaderError(aErrorCode, aErrorMessage);
		}

		/// <summary>
		/// Out parameters cannot cross Invoke directly, so the buffer goes in a parameter array;
		/// the marshalled call writes the out value back into element 2, which is read after Invoke
		/// returns.
		/// </summary>
		public bool CertificateCallbackThreadHelper(Byte[] aCertIdentifier, CertType aCertType, out Byte[] aCertBuffer)
		{

			if (prThreadHelper.InvokeRequired)
			{
				aCertBuffer = null;
				object[] parameters = new object[] { aCertIdentifier, aCertType, aCertBuffer };
				Boolean retVal = (Boolean)prThreadHelper.Invoke(new CertificateDelegate(CertificateCallback), parameters);
				aCertBuffer = (Byte[])parameters[2];
				return retVal;
			}
			else
				return CertificateCallback(aCertIdentifier, aCertType, out aCertBuffer);
		}

		/// <summary>
		/// Asks the user to pick a certificate file and reads the whole file into the out buffer.
		/// Returns false, with a null buffer, when the dialog is cancelled or the read fails; a
		/// read error is shown in a message box.
		/// </summary>
		public bool CertificateCallback(Byte[] aCertIdentifier, CertType aCertType, out Byte[] aCertBuffer)
		{

			bool success = false;

			// Displays an OpenFileDialog so the user can select a certificate.
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			aCertBuffer = null;

			openFileDialog1.Title = "Open external certificate: " + aCertType;
			openFileDialog1.InitialDirectory = @"c:\certs\";
			openFileDialog1.Filter = "Certs and keys|*.cer;*.der;*.cvcert;*.pkcs8;*.bin|All files (*.*)|*.*";
			openFileDialog1.FilterIndex = 1;
			openFileDialog1.RestoreDirectory = true;

			if (openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				try
				{
					Stream fileStream;
					if ((fileStream = openFileDialog1.OpenFile()) != null)
					{
						aCertBuffer = new Byte[fileStream.Length];
						fileStream.Read(aCertBuffer, 0, aCertBuffer.Length);
						fileStream.Close();
						success = true;
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
				}
			}
			return success;
		}

		public void EnablePlugins(List<String> aPluginList)
		{
			foreach (String currentPlugin in aPluginList)
				Reader.EnablePlugin(currentPlugin, true);
		}

		/// <summary>
		/// Same index walk as DisableAllPlugins, stopping at the first empty name; with no plugins
		/// the first call returns an empty name and the list is empty.
		/// </summary>
		public List<String> GetPluginList()
		{
			List<String> pluginList = new List<string>();
			int index = 0;
			String pluginName = "";

			Reader.GetPluginName(ref pluginName, index);
			while (pluginName.Length > 0)
			{
				index++;
				pluginList.Add(pluginName);
				Reader.GetPluginName(ref pluginName, index);
			}

			return pluginList;
		}

		public void ResetReader()
		{
			MMM.Readers.FullPage.Reader.Reset();
		}

		public void SetLoggingEnabled(bool aEnabled)
		{
			// The reader's log file lives in the application's save area, and the core's own
			// LogManager is switched on or off along with it.
			MMM.Readers.FullPage.Reader.EnableLogging(aEnabled, 5, -1, Path.Combine(Utilities.GetSaveAreaLocation(), "ReaderExpo-SDK.log"));
			LogManager.Instance.SetEnabled(aEnabled);
		}

		public void SaveReaderSettings()
		{
			MMM.Readers.FullPage.Reader.SaveSettings();
		}

		#endregion

		#region [Methods: Private ]
		/// <summary>
		/// Overwrites only the data-to-send part of the current reader settings, with image formats
		/// set to Mono8 and Color24 combined; it gives up without a message if settings cannot be
		/// read or a serious error is set.
		/// </summary>
		void ClearSettings()
		{
			if (prHasSeriousError)
				return;
			ReaderSettings settings;
			if (Reader.GetSettings(out settings) != ErrorCode.None)
				return;
			settings.puDataToSend.send = 16384;
			settings.puDataToSend.special = 0;
			settings.puDataToSend.progress = 1;
			settings.puDataToSend.sendRear = 0;
			settings.puDataToSend.imageFormat =
				ImageFormats.Format_Mono8 |
				ImageFormats.Format_Color24;
			Reader.UpdateSettings(settings);
		}

		/// <summary>
		/// Failure to read settings is reported as a reader error, and prSavedSettings then holds
		/// whatever GetSettings wrote.
		/// </summary>
		void StoreSettings()
		{
			if (prHasSeriousError)
				return;
			ErrorCode ec = Reader.GetSettings(out prSavedSettings);
			if (ec != ErrorCode.None)
			{
				ErrorManager errMgr = ErrorManager.Instance;
				errMgr.FireReaderError(ec, "Error while retrieving settings");
			}
		}

		/// <summary>
		/// Only the two alternative scan data types are saved, as raw bytes named SCDG1 and SCDG2;
		/// everything else is skipped.
		/// </summary>
		void HandleSaveBinaryFiles(DataType aDataType, Object aData)
		{
			String fileName = "";
			Byte[] bytes = null;
			bool saveFile = prSaveImages != SaveImages.DoNotSave;

			if (saveFile)
			{
				switch (aDataType)
				{
					case DataType.DB_ScanData_Alt:
						bytes = (Byte[])aData;
						fileName = "SCDG1";
						break;
					case DataType.DB_ScanData_Alt2:
						bytes = (Byte[])aData;
						fileName = "SCDG2";
						break;
					default:
						saveFile = false;
						break;
				}
				if (saveFile)
				{
					if (prSaveImages == SaveImages.SaveLast)
						SaveLastBinary(fileName, bytes);
					else
						SaveIterativeBinary(fileName, bytes);
				}
			}
		}

		/// <summary>
		/// Only ASCII data is saved, as a text file named CODELINE.
		/// </summary>
		void HandleSaveTextFiles(DataType aDataType, Object aData)
		{
			String fileName = "";
			String textData = "";
			bool saveFile = prSaveImages != SaveImages.DoNotSave;

			if (saveFile)
			{
				if (aDataType == DataType.ASCII)
				{
					fileName = "CODELINE";
					textData = aData as String;
				}
				else
					saveFile = false;
				if (saveFile)
				{
					if (prSaveImages == SaveImages.SaveLast)
						SaveLastText(fileName, textData);
					else
						SaveIterativeText(fileName, textData);
				}
			}
		}

		/// <summary>
		/// Maps each known image type to a base file name; unknown types null out aData so nothing
		/// is saved. The two photo data types arrive as byte arrays and are turned into bitmaps by
		/// Utilities.ConvertBitmap, while every other listed type is cast to Bitmap directly.
		/// </summary>
		void HandleSaveImages(DataType aDataType, Object aData)
		{
			String fileName = "";

			if (prSaveImages != SaveImages.DoNotSave && aData != null)
			{
				switch (aDataType)
				{
					case DataType.IR_Img:
						fileName = "IMAGEIR";
						break;
					case DataType.IRRear_Img:
						fileName = "IMAGEIRREAR";
						break;
					case DataType.Visible_Img:
						fileName = "IMAGEVIS";
						break;
					case DataType.VisRear_Img:
						fileName = "IMAGEVISREAR";
						break;
					case DataType.WL_ExtractImage:
						fileName = "IMAGEVIS_EXTRACT";
						break;
					case DataType.WLRear_ExtractImage:
						fileName = "IMAGEVISREAR_EXTRACT";
						break;
					case DataType.OVD1_WLight_Img:
						fileName = "IMAGEVIS_OVD1";
						break;
					case DataType.OVD2_WLight_Img:
						fileName = "IMAGEVIS_OVD2";
						break;
					case DataType.Graphic_Img:
						fileName = "IMAGEPHOTO";
						break;
					case DataType.UV_Img:
						fileName = "IMAGEUV";
						break;
					case DataType.UVRear_Img:
						fileName = "IMAGEUVREAR";
						break;
					case DataType.CoAxVis_Img:
						fileName = "IMAGECOAXVIS";
						break;
					case DataType.CoAxIR_Img:
						fileName = "IMAGECOAXIR";
						break;
					case DataType.Barcode_Img:
						fileName = "IMAGEBARCODE";
						break;
					case DataType.Barcode_RearImg:
						fileName = "IMAGEBARCODEREAR";
						break;
					case DataType.DB_ScanData_Alt2_PhotoImg:
						fileName = "SCDG2_PHOTO";
						break;
					case DataType.DB_ScanData_ALT6_PhotoImg:
						fileName = "SCDG6_PHOTO";
						break;
					default:
						aData = null;
						break;
				}

				if (aData != null)
				{
					if (prSaveImages == SaveImages.SaveLast)
					{
						if (aDataType == DataType.DB_ScanData_Alt2_PhotoImg || aDataType == DataType.DB_ScanData_ALT6_PhotoImg)
							SaveLastImage(fileName, Utilities.ConvertBitmap(aData as Byte[]));
						else
							SaveLastImage(fileName, (Bitmap)aData);
					}
					else
					{
						if (aDataType == DataType.DB_ScanData_Alt2_PhotoImg || aDataType == DataType.DB_ScanData_ALT6_PhotoImg)
							SaveIterativeImage(fileName, Utilities.ConvertBitmap(aData as Byte[]));
						else
							SaveIterativeImage(fileName, (Bitmap)aData);
					}
				}
			}
		}

		/// <summary>
		/// Writes a fixed name such as SCDG1.BIN, replacing the previous file each time. A bad path
		/// is reported as a warning and nothing is written; the folder is created if missing.
		/// </summary>
		void SaveLastBinary(Object aFileName, Byte[] aData)
		{
			String pathName = "";
			String fileName    = System.String.Format("{0}.BIN", aFileName);
			try
			{
				pathName = Path.Combine(prSaveImagesPath, fileName);
			}
			catch (ArgumentException ae)
			{
				ErrorManager.Instance.FireError(MessageLevel.Warning, "Failed when seting path to save last text file", ae);
				return;
			}
			if (!System.IO.Directory.Exists(prSaveImagesPath))
				System.IO.Directory.CreateDirectory(prSaveImagesPath);

			using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(System.IO.File.Open(pathName, FileMode.Create)))
				writer.Write(aData, 0, aData.Length);
		}

		/// <summary>
		/// The name is the zero-padded save index plus the base name, such as 7 and SCDG2 giving
		/// 007-SCDG2.BIN; indexes over 999 simply get more digits. A bad path leaves pathName
		/// empty, which skips the write, as does an empty byte array.
		/// </summary>
		void SaveIterativeBinary(Object aFileName, Byte[] aData)
		{
			CoreManager coreMgr = CoreManager.Instance;
			Int32 index = (Int32)coreMgr.GetConfig(ConfigSetting.LastSaveImagesIndex);
			String fileName =
				String.Format("{0:000}-{1}.BIN",
				index,
				aFileName);
			String pathName = "";
			try
			{
				pathName = Path.Combine(prSaveImagesPath, fileName);
			}
			catch (ArgumentException ae)
			{
				ErrorManager.Instance.FireError(MessageLevel.Warning, "Failed when setting path to save next text file", ae);
			}
			if (!System.IO.Directory.Exists(prSaveImagesPath))
				System.IO.Directory.CreateDirectory(prSaveImagesPath);
			if (pathName.Length > 0 && aData.Length > 0)
			{
				using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(System.IO.File.Open(pathName, FileMode.Create)))
					writer.Write(aData, 0, aData.Length);
			}

		}

		/// <summary>
		/// Writes a fixed name such as CODELINE.TXT, replacing the previous file; a bad path
		/// returns after a warning.
		/// </summary>
		void SaveLastText(Object aTextFileName, String aTextData)
		{
			String pathName = "";
			String fileName = System.String.Format("{0}.TXT", aTextFileName);
			try
			{
				pathName = Path.Combine(prSaveImagesPath, fileName);
			}
			catch (ArgumentException ae)
			{
				ErrorManager.Instance.FireError(MessageLevel.Warning, "Failed when seting path to save last text file", ae);
				return;
			}
			if (!System.IO.Directory.Exists(prSaveImagesPath))
				System.IO.Directory.CreateDirectory(prSaveImagesPath);

			using (System.IO.StreamWriter writer = new System.IO.StreamWriter(pathName))
				writer.Write(aTextData);
		}

		/// <summary>
		/// Names follow the same pattern as the binary files, such as 012-CODELINE.TXT for index
		/// 12; an empty path or empty text skips the write.
		/// </summary>
		void SaveIterativeText(Object aTextFileName, String aTextData)
		{
			CoreManager coreMgr = CoreManager.Instance;
			Int32 index = (Int32)coreMgr.GetConfig(ConfigSetting.LastSaveImagesIndex);
			String fileName =
				String.Format("{0:000}-{1}.TXT",
				index,
				aTextFileName);
			String pathName = "";
			try
			{
				pathName = Path.Combine(prSaveImagesPath, fileName);
			}
			catch (ArgumentException ae)
			{
				ErrorManager.Instance.FireError(MessageLevel.Warning, "Failed when setting path to save next text file", ae);
			}
			if (!System.IO.Directory.Exists(prSaveImagesPath))
				System.IO.Directory.CreateDirectory(prSaveImagesPath);
			if (pathName.Length > 0 && aTextData.Length > 0)
			{
				using (System.IO.StreamWriter writer = new System.IO.StreamWriter(pathName))
					writer.Write(aTextData);
			}
		}

		/// <summary>
		/// The extension and the encoder both come from the SaveImagesEncoding setting: JPEG gives
		/// a .JPG file saved as JPEG, any other value a .PNG file saved as PNG, such as
		/// IMAGEIR.PNG, which is overwritten on every save.
		/// </summary>
		void SaveLastImage(Object aImageFileName, Bitmap aBitmap)
		{
			String pathName = "";
			ImageEncoding imageEncoding = (ImageEncoding)CoreManager.Instance.GetConfig(ConfigSetting.SaveImagesEncoding);
			String encoding;
			if (imageEncoding == ImageEncoding.JPEG)
				encoding = "JPG";
			else
				encoding = "PNG";
			String fileName = System.String.Format("{0}.{1}", aImageFileName, encoding);
			try
			{
				pathName = Path.Combine(prSaveImagesPath, fileName);
			}
			catch (ArgumentException ae)
			{
				ErrorManager.Instance.FireError(MessageLevel.Warning, "Failed when seting path to save last image", ae);
				return;
			}

			if (!System.IO.Directory.Exists(prSaveImagesPath))
				System.IO.Directory.CreateDirectory(prSaveImagesPath);
			ImageFormat imageFormat;
			if (imageEncoding == ImageEncoding.JPEG)
				imageFormat = ImageFormat.Jpeg;
			else
				imageFormat = ImageFormat.Png;
			aBitmap.Save(pathName, imageFormat);
		}

		/// <summary>
		/// Combines index, base name and encoding, such as index 3, IMAGEUV and PNG giving
		/// 003-IMAGEUV.PNG. A bad path is only warned about, and the empty pathName then skips the
		/// save.
		/// </summary>
		void SaveIterativeImage(Object aImageFileName, Bitmap aBitmap)
		{
			CoreManager coreMgr = CoreManager.Instance;
			Int32 index = (Int32)coreMgr.GetConfig(ConfigSetting.LastSaveImagesIndex);
			ImageEncoding imageEncoding = (ImageEncoding)CoreManager.Instance.GetConfig(ConfigSetting.SaveImagesEncoding);
			String encoding;
			if (imageEncoding == ImageEncoding.JPEG)
				encoding = "JPG";
			else
				encoding = "PNG";
			String fileName =
				String.Format("{0:000}-{1}.{2}",
				index,
				aImageFileName,
				encoding);
			String pathName = "";
			try
			{
				pathName = Path.Combine(prSaveImagesPath, fileName);
			}
			catch (ArgumentException ae)
			{
				ErrorManager.Instance.FireError(MessageLevel.Warning, "Failed when setting path to save next image", ae);
			}
			if (!System.IO.Directory.Exists(prSaveImagesPath))
				System.IO.Directory.CreateDirectory(prSaveImagesPath);
			if (pathName.Length > 0)
			{
				ImageFormat imageFormat;
				if (imageEncoding == ImageEncoding.JPEG)
					imageFormat = ImageFormat.Jpeg;
				else
					imageFormat = ImageFormat.Png;
				aBitmap.Save(pathName, imageFormat);
			}
		}

		/// <summary>
		/// System power handler subscribed in DoInitialise; it runs on a thread raised by
		/// SystemEvents, not on the helper thread.
		/// </summary>
		void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			switch (e.Mode)
			{
				// Waits five seconds before asking for the state recorded at suspend.
				case PowerModes.Resume:
					System.Threading.Thread.Sleep(5000);
					MMM.Readers.FullPage.Reader.SetState(this.prPreviousState, true);
					break;
				case PowerModes.Suspend:
					MMM.Readers.FullPage.ReaderState before = MMM.Readers.FullPage.Reader.GetState();
					// Recorded before any change, so resume returns to what the reader was doing,
					// not to Suspended.
					this.prPreviousState = before;

					switch(before)
					{
						// Readers that are shut down, in error, still starting or already
						// suspended are left alone; every other state is asked to suspend.
						case MMM.Readers.FullPage.ReaderState.Shutdown:
						case MMM.Readers.FullPage.ReaderState.Error:
						case MMM.Readers.FullPage.ReaderState.Initialising:
							break;
						case MMM.Readers.FullPage.ReaderState.Suspended:
							break;
						default:
							ErrorCode suspendResult = MMM.Readers.FullPage.Reader.SetState(MMM.Readers.FullPage.ReaderState.Suspended, true);
							MMM.Readers.FullPage.ReaderState after = before;
							int waited = 0;
							// Suspend is requested, then this polls every 10 ms until the reader
							// reports a state other than the one it had before. Polling is skipped
							// if the request fails and gives up after the same five seconds as resume.
							while (suspendResult == ErrorCode.None && after == before && waited < 5000)
							{
								System.Threading.Thread.Sleep(10);
								waited += 10;
								after = MMM.Readers.FullPage.Reader.GetState();
							}
							break;
					}
					break;
			}
		}
		#endregion
	}
}
