/*
 * Hosts a WebSocket service in a tray-resident WPF window and turns JSON "call" messages into
 * calls on a native scanning library reached through DeviceWrapper function pointers.
 * NotifyBehavior queues messages from the single owner session in m_szConnectID (any session in
 * remote mode) under m_mutReceive. ProcessThread dequeues one per 100 ms tick and posts it to the
 * UI thread, where HandleClientCommand runs the library call and answers through sendReturn.
 * Native event and notify callbacks reach the static THIS instance and push "callback" messages,
 * holding scanned paths until scan end. Every send passes the m_mutSend-guarded helpers, and ini
 * settings must load before the server is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Interop;
using static WebScan2.DeviceWrapper;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace WebScan2
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private Fields

        /// <summary>
        /// Held around every Broadcast and SendTo, so replies sent from the UI thread and callbacks
        /// sent straight from native callback threads cannot interleave on a session; each helper
        /// releases it on the same thread that took it, as a Mutex requires.
        /// </summary>
        private static Mutex m_mutSend = new Mutex();
        /// <summary>
        /// Guards m_ReqQueue between the WebSocket receive thread, which enqueues in
        /// NotifyBehavior.OnMessage, and ProcessThread, which dequeues; the non-generic Queue has
        /// no locking of its own.
        /// </summary>
        private static Mutex m_mutReceive = new Mutex();
        /// <summary>
        /// Holds raw JSON request text in arrival order; items are cast back to String when
        /// dequeued.
        /// </summary>
        public static Queue m_ReqQueue = new Queue();
        /// <summary>
        /// The one window instance, assigned first thing in the constructor; the static native
        /// callbacks and NotifyBehavior reach all instance state through it, so neither may run
        /// before the constructor has set it.
        /// </summary>
        public static MainWindow THIS;

        private DeviceWrapper m_DeviceWrapper = new DeviceWrapper();
        /// <summary>
        /// The callback delegates are kept in static fields so the instances handed to native code
        /// through SetProperty, StartScan and AsynchronizeReadImage stay referenced and cannot be
        /// garbage-collected while the library may still call them.
        /// </summary>
        private static DeviceWrapper.LIBWFXEVENTCB m_CBEvent;
        private static DeviceWrapper.LIBWFXCB m_CBNotify;
        private const string LoopbackHost = "http://127.0.0.1:443/";
        /// <summary>
        /// Toggled only by buttonStart_Click; while false every send helper returns without sending
        /// or logging.
        /// </summary>
        private bool m_ServerStarted = false;
        /// <summary>
        /// Set from the "base64enc" field of SetProperty and SynchronizeScan requests (false when
        /// the field is absent); when true, image callbacks embed file contents as base64 text.
        /// </summary>
        private bool m_base64enc = false;
        /// <summary>
        /// Cleared while ProcessThread is handing a dequeued command to the dispatcher; while false
        /// the polling loop only counts ticks.
        /// </summary>
        private bool m_bHandleReceiveDone = true;
        /// <summary>
        /// Read from the "velnorix" ini key, true only for the value 1; when set, each finished
        /// image is renamed and sent at once instead of being held until the scan-end notification.
        /// </summary>
        private bool m_bvelnorix = false;
        private bool m_bShowLog = false;
        /// <summary>
        /// Set by LibWFX_Init with an init_mode field and by LibWFX_GetServerIPs. While set, the
        /// idle timeout is skipped, sessions other than the owner may queue commands, WriteLog
        /// stops forwarding to the native log and batch callbacks omit recognition data.
        /// </summary>
        private bool m_bRemoteMode = false;
        private Thread m_ProcessThread;
        private NotifyIcon m_nIcon = new NotifyIcon();
        private System.Windows.Forms.ContextMenu nIconMenu = new System.Windows.Forms.ContextMenu();
        private System.Windows.Forms.MenuItem nIconMenuItem1 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem nIconMenuItem2 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem nIconMenuItem3 = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem nIconMenuItem4 = new System.Windows.Forms.MenuItem();
        /// <summary>
        /// Paths collected from image-done notifications for the current batch; read by index and
        /// cleared at scan end or after the last PDF/TIFF save.
        /// </summary>
        private List<string> m_szImagePathList = new List<string>();
        /// <summary>
        /// Recognition text collected beside m_szImagePathList; entries can also be added without a
        /// path, so the two lists are not always the same length.
        /// </summary>
        private List<string> m_szRecognizeDataList = new List<string>();
        /// <summary>
        /// Used as the listening port unless the ini file supplies a "Port" value.
        /// </summary>
        int m_nPort = 17778;
        /// <summary>
        /// Counts ProcessThread ticks of about 100 ms since a command was last dequeued; drives the
        /// idle disconnect and the stale-command check in HandleClientCommand.
        /// </summary>
        int m_nTimer = 0;
        /// <summary>
        /// Incremented after each successful Rename; its parity picks _front or _rear when the
        /// source type is unknown.
        /// </summary>
        int m_nPicCountForRename = 0;
        /// <summary>
        /// Derived in LibWFX_SetProperty from whether the "source" string contains "Front" or
        /// "Back".
        /// </summary>
        int m_nSourceType = 0;    // Source 0:unknown 1:front 2:rear
        /// <summary>
        /// Zero disables the idle disconnect; otherwise compared with m_nTimer divided into tenths,
        /// so 30 means about 300 ticks.
        /// </summary>
        int m_nTimeoutSec = 0;
        /// <summary>
        /// Counts PDF/TIFF save-finished exceptions in the current batch; once it equals the number
        /// of recorded paths after scan end, the end callback is sent.
        /// </summary>
        int m_nPDF_TIF_FINISH_COUNT = 0;
        bool m_wssEnable = false;
        /// <summary>
        /// Cleared when an asynchronous scan starts successfully and set when the scan-end
        /// notification arrives outside velnorix mode; the PDF/TIFF completion path waits for it.
        /// </summary>
        bool m_bNotifyEnd = false;
        /// <summary>
        /// Path the behavior is registered under; every session lookup through WebSocketServices
        /// uses the same key, so they all need the service to be registered.
        /// </summary>
        const string m_szProtocol = "/webscan2";
        /// <summary>
        /// Certificate settings from the ini file; the path and password are used only when WSS is
        /// enabled.
        /// </summary>
        String m_szCert = "";
        String m_szKeyPath = "";
        String m_szCertPath = "";
        String m_szPassword = "";
        /// <summary>
        /// Device name and source are recorded only after a successful SetProperty and are reused
        /// by SetAutoScanOff; an empty value makes SetAutoScanOff do nothing.
        /// </summary>
        public string m_szDeviceName = "";
        public string m_szSource = "";
        /// <summary>
        /// Session ID of the client that owns the service; empty means no owner, and both the
        /// polling loop and all replies depend on it.
        /// </summary>
        public string m_szConnectID = "";
        /// <summary>
        /// Read by ProcessThread and written from the UI thread; volatile so each loop pass sees
        /// the latest value. Running false ends the loop; suspended true pauses it while the server
        /// is stopped.
        /// </summary>
        private static volatile bool m_bProcessisRunning = false;
        private static volatile bool m_bProcessisSuspended = false;

        #endregion Private Fields

        #region Public Properties
        /// <summary>
        /// Static so NotifyBehavior and the send helpers reach the same server; created in the
        /// constructor with the port read from the ini file.
        /// </summary>
        public static WebSocketServer WebSocketServer { get; private set; }

        /// <summary>
        /// Read from the "Style" section; when set and no recognition text is kept, batch callbacks
        /// send the literal "savefile" in recognizedata.
        /// </summary>
        private bool m_bSaveRecognizeFile = false;

        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Construction order matters: settings are read before the server is created on m_nPort
        /// and before buttonStart_Click reads the WSS flag and certificate path, and the server is
        /// started before the polling thread begins dequeuing.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Set before anything can raise a native callback or a WebSocket event, both of which
            // go through THIS.
            THIS = this;
            m_CBEvent = LibWFXCallBack_Event;
            m_CBNotify = LibWFXCallBack_Notify;

            // The tray icon file is loaded from the executable's directory, so WebScan.ico must
            // ship beside the program.
            String szIconPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WebScan.ico");
            m_nIcon.Icon = new Icon(szIconPath);
            m_nIcon.Visible = true;
            m_nIcon.DoubleClick += new EventHandler(nIconMax_Click);  //double-left click

            // Tray menu entries in index order Open, Activate, Calibrate, Exit; captions come from
            // window resources by key.
            nIconMenuItem1.Index = 0;
            nIconMenuItem1.Text = ((string)this.TryFindResource("strOpen"));
            nIconMenuItem1.Click += new System.EventHandler(nIconMax_Click);
            nIconMenu.MenuItems.Add(nIconMenuItem1);

            nIconMenuItem3.Index = 1;
            nIconMenuItem3.Text = ((string)this.TryFindResource("strActivate"));
            nIconMenuItem3.Click += new System.EventHandler(nIconActivate_Click);
            nIconMenu.MenuItems.Add(nIconMenuItem3);

            nIconMenuItem4.Index = 2;
            nIconMenuItem4.Text = ((string)this.TryFindResource("strCalibrate"));
            nIconMenuItem4.Click += new System.EventHandler(nIconCalibrate_Click);
            nIconMenu.MenuItems.Add(nIconMenuItem4);

            nIconMenuItem2.Index = 3;
            nIconMenuItem2.Text = ((string)this.TryFindResource("strExit"));
            nIconMenuItem2.Click += new System.EventHandler(nIconClose_Click);
            nIconMenu.MenuItems.Add(nIconMenuItem2);

            // The returned string is ignored; only the fields it fills matter here.
            GetDefaultSettings();
            // Sets the startup checkbox from the registry before the window is first shown.
            InitStartupBox();

            m_nIcon.ContextMenu = nIconMenu;

            // Only the port is fixed at construction; the certificate for WSS is attached in
            // buttonStart_Click just before Start.
            WebSocketServer = new WebSocketServer(m_nPort);

            m_ProcessThread = new Thread(ProcessThread);

            // m_ServerStarted is still false here, so this call takes the start branch and opens
            // the service as if the button had been pressed.
            buttonStart_Click(null, null);

            m_ProcessThread.Start();

            m_bProcessisRunning = true;
        }


        #endregion Constructors


        #region Private Methods
        /// <summary>
        /// Runs when the grid loads: the window starts hidden in the tray, the port and send boxes
        /// stay single-line, and unless ShowLog is set the log and send controls are hidden and the
        /// window is fixed at 400 by 170.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            textBoxPort.TextWrapping = System.Windows.TextWrapping.NoWrap;
            textBoxPort.AcceptsReturn = false;
            textBoxSend.TextWrapping = System.Windows.TextWrapping.NoWrap;
            textBoxSend.AcceptsReturn = false;
            this.Visibility = Visibility.Hidden;
            textBoxPort.Text = m_nPort.ToString();

            if (m_bShowLog == false)
            {
                labelLog.Visibility = Visibility.Hidden;
                buttonClear.Visibility = Visibility.Hidden;
                textBoxLog.Visibility = Visibility.Hidden;
                labelSend.Visibility = Visibility.Hidden;
                textBoxSend.Visibility = Visibility.Hidden;
                buttonSend.Visibility = Visibility.Hidden;
                WebScan2.Width = 400;
                WebScan2.Height = 170;
                WebScan2.ResizeMode = ResizeMode.NoResize;
            }

        }

        /// <summary>
        /// Reads LibWebFxScan.ini from the executable's directory into the settings fields. Every
        /// key is optional and flags become true only for the value 1; any exception, such as a
        /// missing file, a missing section or a non-numeric value, stops the remaining keys from
        /// being read while earlier values and defaults stay.
        /// </summary>
        private String GetDefaultSettings()
        {
            try
            {
                String szIniPath = System.AppDomain.CurrentDomain.BaseDirectory;
                // Adds a backslash only when the directory lacks one, so the file name joins to
                // the directory correctly.
                if (szIniPath[szIniPath.Length - 1] != '\\')
                    szIniPath += '\\';
                szIniPath += "LibWebFxScan.ini";

                var parserConfig = new IniParser.Model.Configuration.IniParserConfiguration();
                // Allowing duplicate keys and sections lets the parser accept such files instead
                // of throwing on them.
                parserConfig.AllowDuplicateKeys = true;
                parserConfig.AllowDuplicateSections = true;
                var parser = new IniParser.Parser.IniDataParser(parserConfig);
                var iniParser = new IniParser.FileIniDataParser(parser);

                var parsedData = iniParser.ReadFile(szIniPath);

                var sectionStyle = parsedData.Sections.GetSectionData("Style");

                var keyData = sectionStyle.Keys.GetKeyData("SaveRecognizeFiles");
                // For example SaveRecognizeFiles=1 gives true, while 0 or 2 gives false; a
                // non-number throws and ends the parse.
                if (keyData != null)
                    m_bSaveRecognizeFile = (int.Parse(keyData.Value) == 1) ? true : false;

                var sectionWeb = parsedData.Sections.GetSectionData("WebSetting");
                keyData = sectionWeb.Keys.GetKeyData("Port");
                if (keyData != null)
                    m_nPort = int.Parse(keyData.Value);

                keyData = sectionWeb.Keys.GetKeyData("WSS");
                if (keyData != null)
                    m_wssEnable = (int.Parse(keyData.Value) == 1) ? true : false;

                keyData = sectionWeb.Keys.GetKeyData("Certificate");
                if (keyData != null)
                {
                    m_szCert = keyData.Value;
                    // Path.Combine keeps a relative ini value under the executable's directory,
                    // while an absolute value replaces the directory.
                    m_szCertPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, m_szCert);
                }

                keyData = sectionWeb.Keys.GetKeyData("PrivateKey");
                if (keyData != null)
                    m_szKeyPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, keyData.Value);

                keyData = sectionWeb.Keys.GetKeyData("Password");
                if (keyData != null)
                    m_szPassword = keyData.Value;

                keyData = sectionWeb.Keys.GetKeyData("velnorix");
                if (keyData != null)
                    m_bvelnorix = (int.Parse(keyData.Value) == 1) ? true : false;

                keyData = sectionWeb.Keys.GetKeyData("ShowLog");
                if (keyData != null)
                    m_bShowLog = (int.Parse(keyData.Value) == 1) ? true : false;

                keyData = sectionWeb.Keys.GetKeyData("TimeoutSec");
                // For example TimeoutSec=30 makes ProcessThread close the owner session once
                // m_nTimer exceeds 300 ticks.
                if (keyData != null)
                    m_nTimeoutSec = int.Parse(keyData.Value);
            }
            catch (Exception ex)
            {

            }

            // Always returns an empty string, whether or not parsing succeeded.
            return "";
        }



        /// <summary>
        /// Stops input once the box already holds five characters, enough for the largest port
        /// 65535, and rejects any typed text that contains a non-digit.
        /// </summary>
        private void textBoxPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (textBoxPort.Text.Length >= 5)
            {
                e.Handled = true;
                return;
            }
            Regex re = new Regex("[^0-9]");
            e.Handled = re.IsMatch(e.Text);
        }

        /// <summary>
        /// Toggles the service. Stopping removes the behavior, stops the server, pauses
        /// ProcessThread and sends autoscan off to the device; starting attaches the certificate
        /// when WSS is on, starts the server, registers NotifyBehavior and resumes the loop. The
        /// flag and button caption switch before the try, and an exception is only logged.
        /// </summary>
        private void buttonStart_Click(object sender, RoutedEventArgs e)
        {

            if (m_ServerStarted)
            {
                m_ServerStarted = false;
                buttonStart.Content = ((string)this.TryFindResource("strConnect"));
                // The service is removed before Stop, so later session lookups on m_szProtocol
                // have no service until the next start.
                WebSocketServer.RemoveWebSocketService(m_szProtocol);
                WebSocketServer.Stop();
                m_bProcessisSuspended = true;
                // Needs a device name and source from an earlier successful SetProperty, otherwise
                // it returns at once.
                SetAutoScanOff();
            }
            else
            {
                m_ServerStarted = true;
                buttonStart.Content = ((string)this.TryFindResource("strDisConnect"));
                try
                {
                    if (m_wssEnable)
                    {
                        // MachineKeySet keeps the private key in the machine key store instead of
                        // the current user's profile; a wrong path or password throws and lands in
                        // the catch below.
                        X509Certificate2 sc = new X509Certificate2(m_szCertPath, m_szPassword, X509KeyStorageFlags.MachineKeySet);
                        WebSocketServer.SslConfiguration.ServerCertificate = sc;
                    }

                    WebSocketServer.Start();
                    WebSocketServer.AddWebSocketService<NotifyBehavior>(m_szProtocol);
                    // The polling loop resumes only after Start and registration succeed.
                    m_bProcessisSuspended = false;
                }
                catch (Exception ex)
                {
                    DispatcherWriteLog("exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends one message to every session of the service under m_mutSend, then logs it; does
        /// nothing while the server is stopped.
        /// </summary>
        void sendMessage(String msg)
        {
            if (!m_ServerStarted)
                return;
            m_mutSend.WaitOne();
            WebSocketServer.WebSocketServices[m_szProtocol].Sessions.Broadcast(msg);
            m_mutSend.ReleaseMutex();
            DispatcherWriteLog(msg);
        }

        /// <summary>
        /// Sends to one session by ID under m_mutSend and logs the text. An empty ID or a stopped
        /// server drops the message; a SendTo failure, such as a session already closed, is printed
        /// to the console and the mutex is still released.
        /// </summary>
        void sendMessageByid(String msg, String id)
        {
            if (!m_ServerStarted || id.Length == 0)
                return;

            m_mutSend.WaitOne();
            try
            {
                WebSocketServer.WebSocketServices[m_szProtocol].Sessions.SendTo(msg, id);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
            }
            m_mutSend.ReleaseMutex();
            DispatcherWriteLog(msg);
        }

        /// <summary>
        /// Same sending as sendMessageByid but logs logmsg instead of msg, so the callers can keep
        /// base64 payloads out of the log box and the native log while the client still gets them.
        /// </summary>
        void sendMessageByid_special(String msg, String id, String logmsg)
        {
            if (!m_ServerStarted || id.Length == 0)
                return;

            m_mutSend.WaitOne();
            try
            {
                WebSocketServer.WebSocketServices[m_szProtocol].Sessions.SendTo(msg, id);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
            }
            m_mutSend.ReleaseMutex();
            DispatcherWriteLog(logmsg);
        }

        private void buttonSend_Click(object sender, RoutedEventArgs e)
        {
            // Sends the typed text unchanged to the owner session; nothing is sent when no client
            // owns the service.
            sendMessageByid(textBoxSend.Text, m_szConnectID);
        }

        private void buttonClear_Click(object sender, RoutedEventArgs e)
        {
            textBoxLog.Text = "";
        }

        /// <summary>
        /// Touches textBoxLog, so it must run on the UI thread; the Dispatcher helpers marshal to
        /// it. The box is filled only when ShowLog is on, while the native log gets every message
        /// except in remote mode or when it mentions LibWFX_GetServerIPs.
        /// </summary>
        void WriteLog(String szMsg)
        {
            if (m_bShowLog)
            {
                textBoxLog.AppendText(szMsg);
                textBoxLog.AppendText("\r\n");
                textBoxLog.ScrollToEnd();
            }
            if (!m_bRemoteMode && !szMsg.Contains("LibWFX_GetServerIPs"))
                m_DeviceWrapper.m_pfnLibWFX_WriteAPLog(szMsg);
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous: a native callback thread waits here until sendCallback
        /// has run on the UI thread, which keeps callbacks in order with the UI thread's own sends.
        /// </summary>
        void DispatcherSendCallback(int nEventCode, String szMsg, String szFunc)
        {
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                sendCallback(nEventCode, szMsg, szFunc);
            }));
        }

        /// <summary>
        /// Synchronous marshal to the UI thread so WriteLog can touch the text box; when already on
        /// the UI thread Invoke runs the action inline.
        /// </summary>
        void DispatcherWriteLog(String szMsg)
        {
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                WriteLog(szMsg);
            }));
        }

        /// <summary>
        /// Runs SetAutoScanOff on the UI thread, queuing it without waiting when called from
        /// another thread.
        /// </summary>
        void DispatcherSetAutoScanoff()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetAutoScanOff();
                }), null);
            }
            else
            {
                SetAutoScanOff();
            }
        }

        /// <summary>
        /// BeginInvoke queues the command without waiting; dispatcher items of the same priority
        /// run in order, so commands still execute one at a time in dequeue order on the UI thread.
        /// </summary>
        void DispatcherClientCommand(String cmd)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<String>(HandleClientCommand), cmd);
            }
            else
            {
                HandleClientCommand(cmd);
            }
        }
        /// <summary>
        /// Polling loop on a worker thread, one pass about every 100 ms. Passes while suspended or
        /// without an owner do nothing; otherwise a pass either closes an idle owner, counts an
        /// idle tick, or dequeues exactly one command.
        /// </summary>
        void ProcessThread()
        {
            while (m_bProcessisRunning)
            {
                Thread.Sleep(100);
                if (m_bProcessisSuspended)
                    continue;
                if (m_szConnectID.Length == 0)
                {
                    continue;
                }
                // Example: TimeoutSec 60 needs m_nTimer above 600, about a minute with nothing
                // dequeued; TimeoutSec 0 or remote mode never closes the session.
                if (m_nTimer > m_nTimeoutSec * 10 && m_nTimeoutSec != 0 && m_szConnectID.Length > 0 && !MainWindow.THIS.m_bRemoteMode)
                {
                    try
                    {
                        // If CloseSession throws, the owner and timer are kept, so the next pass
                        // tries again.
                        WebSocketServer.WebSocketServices[m_szProtocol].Sessions.CloseSession(m_szConnectID);
                        m_szConnectID = "";
                        m_nTimer = 0;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception: " + ex.Message);
                    }
                }
                else if (m_ReqQueue.Count == 0 || !m_bHandleReceiveDone || m_szConnectID.Length == 0)
                {
                    m_nTimer++;
                }
                else if (m_ReqQueue.Count > 0)
                {
                    m_nTimer = 0;
                    Thread.Sleep(10);
                    m_bHandleReceiveDone = false;
                    // The queue is read under the same mutex OnMessage uses when enqueuing.
                    m_mutReceive.WaitOne();
                    String cmd = (String)m_ReqQueue.Dequeue();
                    DispatcherClientCommand(cmd);
                    m_mutReceive.ReleaseMutex();
                    m_bHandleReceiveDone = true;
                }
            }
        }

        void sendReturn(ENUM_LIBWFX_ERRCODE enErrCode, String szMsg, String szFunc, string[] arrMsg)
        {
            String szJson;
            if (szFunc == "LibWFX_GetDeviesList" || szFunc == "LibWFX_SynchronizeScan" ||
            szFunc == "LibWFX_MergePdfByFileName" || szFunc == "LibWFX_ReadImageByFilePath" ||
            szFunc == "LibWFX_ReadImageByFileName" || szFunc == "LibWFX_ExportReadImageByFileName" ||
            szFunc == "LibWFX_GetFileData" || szFunc == "LibWFX_SyncReadImageByPath" || szFunc == "LibWFX_GetDeviceCapability")
            {
                WebScanParam.GeneralCmd_DataString returnJson = new WebScanParam.GeneralCmd_DataString
                {
                    type = "return",
                    func = szFunc,
                    data = new WebScanParam.DataObject_String()
                    {
                        err_code = (int)enErrCode,
                        message = szMsg
                    }
                };
                szJson = JsonConvert.SerializeObject(returnJson);
            }
            else
            {
                // arrMsg must not be null on this path; callers pass an empty array when they have
                // no list.
                if (arrMsg.Length > 0)
                {
                    WebScanParam.GeneralCmd_DataArray returnJson = new WebScanParam.GeneralCmd_DataArray
                    {
                        type = "return",
                        func = szFunc,
                        data = new WebScanParam.DataObject_Array()
                        {
                            err_code = (int)enErrCode,
                            message = arrMsg
                        }
                    };
                    szJson = System.Text.Json.JsonSerializer.Serialize<WebScanParam.GeneralCmd_DataArray>(returnJson);
                }
                else
                {
                    WebScanParam.GeneralCmd_DataString returnJson = new WebScanParam.GeneralCmd_DataString
                    {
                        type = "return",
                        func = szFunc,
                        data = new WebScanParam.DataObject_String()
                        {
                            err_code = (int)enErrCode,
                            message = szMsg
                        }
                    };
                    szJson = System.Text.Json.JsonSerializer.Serialize<WebScanParam.GeneralCmd_DataString>(returnJson);
                }
            }
            // Replies always go to the current owner m_szConnectID, not to the session that sent
            // the command; with no owner the reply is dropped.
            sendMessageByid(szJson, m_szConnectID);
        }

        /// <summary>
        /// Sends szMsg to the owner but logs a copy built from szLogMsg, so large base64 results
        /// such as synchronous scan images never reach the log; both copies use Newtonsoft.Json and
        /// the string form.
        /// </summary>
        void sendReturn_maskbase64inlog(ENUM_LIBWFX_ERRCODE enErrCode, String szMsg, String szFunc, string[] arrMsg, String szLogMsg)
        {
            WebScanParam.GeneralCmd_DataString returnJson = new WebScanParam.GeneralCmd_DataString
            {
                type = "return",
                func = szFunc,
                data = new WebScanParam.DataObject_String()
                {
                    err_code = (int)enErrCode,
                    message = szMsg
                }
            };
            WebScanParam.GeneralCmd_DataString returnJsonLog = new WebScanParam.GeneralCmd_DataString
            {
                type = "return",
                func = szFunc,
                data = new WebScanParam.DataObject_String()
                {
                    err_code = (int)enErrCode,
                    message = szLogMsg
                }
            };

            String szret = JsonConvert.SerializeObject(returnJson);
            String szret_log = JsonConvert.SerializeObject(returnJsonLog);
            sendMessageByid_special(szret, m_szConnectID, szret_log);
        }

        /// <summary>
        /// Builds a "callback" envelope for the owner. LIBWFX_EVENT_CODE uses the event shape with
        /// event_code; image-done, exception and show-path-only notifications use the notify shape
        /// through Newtonsoft.Json; scan end uses the notify shape through System.Text.Json. Any
        /// other name leaves szJson empty, and that empty text is still passed on.
        /// </summary>
        void sendCallback(int nEventCode, String szMsg, String szFunc)
        {
            String szJson = "";
            if (szFunc == "LIBWFX_EVENT_CODE")
            {
                WebScanParam.GeneralCmd_Event callbackJson = new WebScanParam.GeneralCmd_Event
                {
                    type = "callback",
                    func = szFunc,
                    data = new WebScanParam.EventObject()
                    {
                        event_code = nEventCode,
                        message = szMsg
                    }
                };
                szJson = System.Text.Json.JsonSerializer.Serialize<WebScanParam.GeneralCmd_Event>(callbackJson);
            }
            else if (szFunc == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_IMAGE_DONE.ToString() ||
            szFunc == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_EXCEPTION.ToString() ||
            szFunc == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_SHOWPATHONLY.ToString())
            {
                WebScanParam.GeneralCmd_Notify callbackJson = new WebScanParam.GeneralCmd_Notify
                {
                    type = "callback",
                    func = szFunc,
                    data = new WebScanParam.NotifyObject()
                    {
                        notify_code = nEventCode,
                        message = szMsg
                    }
                };


                szJson = JsonConvert.SerializeObject(callbackJson);
            }
            else if (szFunc == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_END.ToString())
            {
                WebScanParam.GeneralCmd_Notify callbackJson = new WebScanParam.GeneralCmd_Notify
                {
                    type = "callback",
                    func = szFunc,
                    data = new WebScanParam.NotifyObject()
                    {
                        notify_code = nEventCode,
                        message = szMsg
                    }
                };
                szJson = System.Text.Json.JsonSerializer.Serialize<WebScanParam.GeneralCmd_Notify>(callbackJson);
            }
            THIS.sendMessageByid(szJson, m_szConnectID);
        }

        /// <summary>
        /// Notify-shaped callback that sends szMsg to the client and logs szLogmsg; the three
        /// listed codes serialize with Newtonsoft.Json and every other code with System.Text.Json.
        /// </summary>
        void sendCallback_maskbase64inlog(int nEventCode, String szMsg, String szFunc, String szLogmsg)
        {
            String szJson = "";
            String szJsonlog = "";
            if (szFunc == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_IMAGE_DONE.ToString() ||
            szFunc == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_EXCEPTION.ToString() ||
            szFunc == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_SHOWPATHONLY.ToString())
            {
                WebScanParam.GeneralCmd_Notify callbackJson = new WebScanParam.GeneralCmd_Notify
                {
                    type = "callback",
                    func = szFunc,
                    data = new WebScanParam.NotifyObject()
                    {
                        notify_code = nEventCode,
                        message = szMsg
                    }
                };

                WebScanParam.GeneralCmd_Notify callbackJsonlog = new WebScanParam.GeneralCmd_Notify
                {
                    type = "callback",
                    func = szFunc,
                    data = new WebScanParam.NotifyObject()
                    {
                        notify_code = nEventCode,
                        message = szLogmsg
                    }
                };

                szJson = JsonConvert.SerializeObject(callbackJson);
                szJsonlog = JsonConvert.SerializeObject(callbackJsonlog);
            }
            else
            {
                WebScanParam.GeneralCmd_Notify callbackJson = new WebScanParam.GeneralCmd_Notify
                {
                    type = "callback",
                    func = szFunc,
                    data = new WebScanParam.NotifyObject()
                    {
                        notify_code = nEventCode,
                        message = szMsg
                    }
                };

                WebScanParam.GeneralCmd_Notify callbackJsonlog = new WebScanParam.GeneralCmd_Notify
                {
                    type = "callback",
                    func = szFunc,
                    data = new WebScanParam.NotifyObject()
                    {
                        notify_code = nEventCode,
                        message = szLogmsg
                    }
                };
                szJson = System.Text.Json.JsonSerializer.Serialize<WebScanParam.GeneralCmd_Notify>(callbackJson);
                szJsonlog = System.Text.Json.JsonSerializer.Serialize<WebScanParam.GeneralCmd_Notify>(callbackJsonlog);
            }
            THIS.sendMessageByid_special(szJson, m_szConnectID, szJsonlog);
        }
        /// <summary>
        /// Runs on the UI thread for one queued request. It parses the text twice, typed for type
        /// and func and as a JObject for the data fields, rejects stale commands, then matches func
        /// by exact name; only "call" messages are handled and other types get no reply.
        /// </summary>
        void HandleClientCommand(String cmd)
        {
            // Appends straight to the box, bypassing WriteLog, so requests appear even when
            // ShowLog is off and are not sent to the native log.
            textBoxLog.Text += (cmd + "\r\n");
            ENUM_LIBWFX_ERRCODE enErrCode = ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS;
            WebScanParam.GeneralCmd_Receive receiveJson = JsonConvert.DeserializeObject<WebScanParam.GeneralCmd_Receive>(cmd);
            JObject token = JObject.Parse(cmd);

            // ProcessThread zeroes m_nTimer before posting, but keeps counting idle ticks while
            // the UI thread is busy. If this command waited behind, say, a 70-second synchronous
            // scan, about 700 ticks pass and it gets a TIMEOUT reply instead of running; the timer
            // restarts only if nothing else is queued.
            if (m_nTimer > 590)
            {
                sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_TIMEOUT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_TIMEOUT.ToString(), receiveJson.func, new String[0]);
                if (m_ReqQueue.Count == 0)
                    m_nTimer = 0;
                return;
            }
            else
                m_nTimer = 0;

            if ("call".Equals(receiveJson.type))
            {
                // With a data.init_mode number the handler enters remote mode and calls the non-UI
                // initialiser with that mode; otherwise it closes the device, deinitialises and
                // initialises again in normal mode. Any exception in either path replies
                // FORMAT_NOT_SUPPORT.
                if (receiveJson.func.Equals("LibWFX_Init"))
                {
                    try
                    {
                        enErrCode = ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS;
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("init_mode");
                            if (remoteToken != null)
                            {
                                m_bRemoteMode = true;
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_Init_NonUI((ENUM_LIBWFX_INIT_MODE)remoteToken.ToObject<int>(), ENUM_LIBWFX_INTERFACE.LIBWFX_INTERFACE_SDK);
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }

                        // Closing and deinitialising first means each plain LibWFX_Init request
                        // tears down whatever the previous one opened before initialising again.
                        m_DeviceWrapper.m_pfnLibWFX_CloseDevice();
                        m_DeviceWrapper.m_pfnLibWFX_DeInit();
                        enErrCode = m_DeviceWrapper.m_pfnLibWFX_Init2(ENUM_LIBWFX_INIT_MODE.LIBWFX_INIT_MODE_NORMAL, ENUM_LIBWFX_INTERFACE.LIBWFX_INTERFACE_SDK);
                        sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (Exception ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_Deinit"))
                {
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_DeInit();
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_GetDeviesList"))
                {
                    // The library returns two pointers to UTF-16 JSON string arrays. When the
                    // first is set, both are parsed and sent as one GetDeviceListResult JSON text
                    // in the message; otherwise the message is the error code's name.
                    IntPtr pIPaddrList = IntPtr.Zero, pDeviceList = IntPtr.Zero;
                    String[] szIPList = new String[0];
                    String[] szDevList = new String[0];
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetDeviesListWithSerial(out pIPaddrList, out pDeviceList);
                    if (pIPaddrList != IntPtr.Zero)
                    {
                        String szIPaddrList = Marshal.PtrToStringUni(pIPaddrList);
                        String szDeviceList = Marshal.PtrToStringUni(pDeviceList);
                        szIPList = JsonConvert.DeserializeObject<String[]>(szIPaddrList);
                        szDevList = JsonConvert.DeserializeObject<String[]>(szDeviceList);
                        WebScanParam.GetDeviceListResult returnJson = new WebScanParam.GetDeviceListResult
                        {
                            szDevicesList = szIPList,
                            szSerialList = szDevList
                        };
                        sendReturn(enErrCode, JsonConvert.SerializeObject(returnJson), receiveJson.func, new String[0]);
                    }
                    else
                        sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_SetProperty"))
                {
                    // The whole data object is passed to the library as JSON text along with the
                    // event callback and the window handle. The base64enc flag is taken from the
                    // request before the call, whatever the result.
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("base64enc");
                            if (remoteToken != null)
                                m_base64enc = remoteToken.ToObject<bool>();
                            else
                                m_base64enc = false;
                            enErrCode = m_DeviceWrapper.m_pfnLibWFX_SetProperty(token.SelectToken("data").ToString(), m_CBEvent, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                            // For these two mismatch codes the reply carries the library's
                            // description, which it writes as UTF-16 text into a 260-byte
                            // unmanaged buffer, instead of the code's name.
                            if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_PARM_VALUE_MISMATCH ||
                            enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_COMMAND_KEY_MISMATCH)
                            {
                                IntPtr szErrMsg = Marshal.AllocHGlobal(260);
                                m_DeviceWrapper.m_pfnLibWFX_GetLastErrorCode(enErrCode, szErrMsg);
                                sendReturn(enErrCode, Marshal.PtrToStringUni(szErrMsg), receiveJson.func, new String[0]);
                            }
                            else
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                            // Only a successful call records device-name and source. Source
                            // containing "Front" gives 1, then "Back" gives 2, anything else 0;
                            // the match is case-sensitive and "Front" is tested first, so a source
                            // such as "Duplex" gives 0 and Rename alternates front and rear.
                            if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                            {
                                remoteToken = token.SelectToken("data").SelectToken("device-name");
                                if (remoteToken != null)
                                    m_szDeviceName = remoteToken.ToObject<string>();
                                remoteToken = token.SelectToken("data").SelectToken("source");
                                if (remoteToken != null)
                                {
                                    m_szSource = remoteToken.ToObject<string>();
                                    if (m_szSource.Contains("Front"))
                                        m_nSourceType = 1;
                                    else if (m_szSource.Contains("Back"))
                                        m_nSourceType = 2;
                                    else
                                        m_nSourceType = 0;
                                }
                            }
                        }
                        else
                            sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_AsynchronizeScan"))
                {
                    // Starts scanning with the notify callback and returns at once; images arrive
                    // later through LibWFXCallBack_Notify. A successful start clears m_bNotifyEnd
                    // for the PDF/TIFF completion count.
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_StartScan(m_CBNotify, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                        m_bNotifyEnd = false;
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_SynchronizeScan"))
                {
                    // Blocks the UI thread until the library finishes scanning. Paths and OCR
                    // results come back as single strings joined by "|&|"; with base64enc each
                    // existing image file is read and encoded for the client, while the log copy
                    // keeps the paths.
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken rToken = token.SelectToken("data").SelectToken("base64enc");
                            if (rToken != null)
                                m_base64enc = rToken.ToObject<bool>();
                            else
                                m_base64enc = false;
                            enErrCode = m_DeviceWrapper.m_pfnLibWFX_SynchronizeScan(token.SelectToken("data").ToString(), out IntPtr szRedogizedpath, out IntPtr szOCRResult, out IntPtr pDevtList, out IntPtr szExecption, out IntPtr szEvent, out IntPtr pszJsonUserDef);
                            String szScanImagelist = Marshal.PtrToStringUni(szRedogizedpath);
                            String szOCRResultlist = Marshal.PtrToStringUni(szOCRResult);
                            String[] szScanImageList = szScanImagelist.Split(new[] { "|&|" }, StringSplitOptions.None);
                            String[] szOCRList = szOCRResultlist.Split(new[] { "|&|" }, StringSplitOptions.None);
                            String[] szImageBase64List = new String[0];
                            if (THIS.m_base64enc)
                            {
                                List<String> arrBase64 = new List<String>();
                                if (szScanImageList.Length > 0)
                                {
                                    // The loop visits every split element except the last, and
                                    // files that do not exist are skipped, so the base64 array can
                                    // be shorter than the path list and its indexes need not
                                    // match.
                                    for (int j = 0; j < szScanImageList.Length - 1; j++)
                                    {
                                        String szScanImagePath = szScanImageList[j].Trim();
                                        if (File.Exists(szScanImagePath))
                                        {
                                            Byte[] arrFileData = File.ReadAllBytes(szScanImagePath);
                                            arrBase64.Add(Convert.ToBase64String(arrFileData));
                                            arrFileData = null;
                                        }
                                        szImageBase64List = arrBase64.ToArray();
                                    }
                                    arrBase64 = null;
                                }
                            }

                            WebScanParam.SynchronizeScanResult resultData = new WebScanParam.SynchronizeScanResult
                            {
                                szScanImageList = THIS.m_base64enc ? szImageBase64List : szScanImageList,
                                szOCRResultList = szOCRList,
                                szExceptionRet = Marshal.PtrToStringUni(szExecption),
                                szEventRet = Marshal.PtrToStringUni(szEvent),
                            };
                            // Same result with paths instead of base64 data, used only for the log
                            // line.
                            WebScanParam.SynchronizeScanResult resultDataLog = new WebScanParam.SynchronizeScanResult
                            {
                                szScanImageList = szScanImageList,
                                szOCRResultList = szOCRList,
                                szExceptionRet = Marshal.PtrToStringUni(szExecption),
                                szEventRet = Marshal.PtrToStringUni(szEvent),
                            };
                            sendReturn_maskbase64inlog(enErrCode, JsonConvert.SerializeObject(resultData), receiveJson.func, new String[0], JsonConvert.SerializeObject(resultDataLog));
                        }
                        else
                            sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_ECOControl"))
                {
                    // Needs a data.time field, otherwise FORMAT_NOT_SUPPORT. The library is called
                    // with mode 0 and, only if that succeeds, with mode 1; the reply carries the
                    // last result code.
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("time");
                            if (remoteToken != null)
                            {
                                uint time = 0;
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_ECOControl(out time, 0);
                                time = remoteToken.ToObject<uint>();
                                if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_ECOControl(out time, 1);
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_Calibrate"))
                {
                    // Pass-through: the reply carries the calibration result code and its name.
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_Calibrate();
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_EjectPaperControl"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("backward-eject");
                            if (remoteToken != null)
                            {
                                // backward-eject true ejects backwards and false forwards; a
                                // missing field replies FORMAT_NOT_SUPPORT.
                                enErrCode = remoteToken.ToObject<bool>() ? m_DeviceWrapper.m_pfnLibWFX_EjectPaperControl(ENUM_LIBWFX_EJECT_DIRECTION.LIBWFX_EJECT_BACKWARDING) : m_DeviceWrapper.m_pfnLibWFX_EjectPaperControl(ENUM_LIBWFX_EJECT_DIRECTION.LIBWFX_EJECT_FORWARDING);
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_GetPaperStatus"))
                {
                    // The message is the paper event's integer as text, not its name, while
                    // err_code carries the call's own result.
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetPaperStatus(out ENUM_LIBWFX_EVENT_CODE enCode);
                    sendReturn(enErrCode, ((int)enCode).ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_MergePdfByFilePath"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("filelist");
                            if (remoteToken != null)
                            {
                                // The filelist string is handed to the merge call unchanged; no
                                // file lookup is done here.
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_MergeToPdf(remoteToken.ToObject<string>());
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_MergePdfByFileName"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteTokenBase = token.SelectToken("data").SelectToken("base64enc");
                            JToken remoteTokenList = token.SelectToken("data").SelectToken("filelist");
                            bool base64 = false;
                            if (remoteTokenBase != null)
                                base64 = remoteTokenBase.ToObject<bool>();
                            else
                                base64 = false;
                            if (remoteTokenList != null)
                            {
                                enErrCode = ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS;
                                // A filelist that is not an array falls through to the
                                // FORMAT_NOT_SUPPORT reply below.
                                if (remoteTokenList.Type == JTokenType.Array)
                                {
                                    String[] szFileNames = remoteTokenList.ToObject<string[]>();
                                    String szFileFilterlist = "";
                                    String szFilePathPdf = "";
                                    String szFileForJson = "";
                                    foreach (string szfilename in szFileNames)
                                    {

                                        enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetFilePath(szfilename, out IntPtr szFilePath);
                                        if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                        {
                                            szFileFilterlist += (Marshal.PtrToStringUni(szFilePath) + "*");
                                            if (szFilePathPdf == "")
                                            {
                                                String szFilePathFirst = Marshal.PtrToStringUni(szFilePath);
                                                szFilePathPdf = szFilePathFirst.Substring(0, szFilePathFirst.LastIndexOf(".")) + ".pdf";
                                                szFileForJson = System.IO.Path.GetFileName(szFilePathPdf);
                                            }
                                        }
                                        else
                                        {
                                            // The first name that cannot be resolved ends the
                                            // request with FILE_NOT_EXIST before anything is
                                            // merged.
                                            sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FILE_NOT_EXIST, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FILE_NOT_EXIST.ToString(), receiveJson.func, new String[0]);
                                            return;
                                        }
                                    }
                                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_MergeToPdf(szFileFilterlist);
                                    String szFileDataBase64 = "";
                                    if (base64 && File.Exists(szFilePathPdf))
                                    {
                                        Byte[] arrFileData = File.ReadAllBytes(szFilePathPdf);
                                        szFileDataBase64 = Convert.ToBase64String(arrFileData);
                                    }
                                    WebScanParam.CallbackFileSavedWeb fileJson = new WebScanParam.CallbackFileSavedWeb
                                    {
                                        name = szFileForJson,
                                        base64 = szFileDataBase64,
                                        recognizedata = ""
                                    };
                                    // On success the reply is a CallbackFileSavedWeb JSON text; on
                                    // failure only the code's name.
                                    if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                        sendReturn(enErrCode, JsonConvert.SerializeObject(fileJson), receiveJson.func, new String[0]);
                                    else
                                        sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                    return;
                                }
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_AsyncReadImageByPath"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("filepath");
                            if (remoteToken != null)
                            {
                                // Starts reading the image at filepath through the library with
                                // the notify callback; results arrive later through
                                // LibWFXCallBack_Notify, and the reply carries only the start
                                // result.
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_AsynchronizeReadImage(remoteToken.ToObject<string>(), m_CBNotify, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_SyncReadImageByPath"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteTokenPath = token.SelectToken("data").SelectToken("filepath");
                            JToken remoteTokenCmd = token.SelectToken("data").SelectToken("command");
                            if (remoteTokenPath != null && remoteTokenCmd != null)
                            {
                                String szFilePath = remoteTokenPath.ToObject<string>();
                                if (!File.Exists(remoteTokenPath.ToObject<string>().Trim()))
                                    enErrCode = ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_NO_SOURCE;
                                else if (remoteTokenPath.ToObject<string>().Contains(".jpg") ||
                                remoteTokenPath.ToObject<string>().Contains(".jpeg") ||
                                remoteTokenPath.ToObject<string>().Contains(".bmp") ||
                                remoteTokenPath.ToObject<string>().Contains(".png") ||
                                remoteTokenPath.ToObject<string>().Contains(".gif") ||
                                remoteTokenPath.ToObject<string>().Contains(".tif") ||
                                remoteTokenPath.ToObject<string>().Contains(".tiff"))
                                {
                                    // The library returns result paths, OCR text and exception
                                    // text as UTF-16 strings; the first two are split on "|&|"
                                    // like the synchronous scan.
                                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_SynchronizeReadImage(
                                    remoteTokenCmd.ToObject<string>(),
                                    remoteTokenPath.ToObject<string>(),
                                    out IntPtr szRedogizedpath,
                                    out IntPtr szOCRResult,
                                    out IntPtr szExecption
                                    );
                                    String szScanImagelist = Marshal.PtrToStringUni(szRedogizedpath);
                                    String szOCRResultlist = Marshal.PtrToStringUni(szOCRResult);
                                    String[] szScanImageList = szScanImagelist.Split(new[] { "|&|" }, StringSplitOptions.None);
                                    String[] szOCRList = szOCRResultlist.Split(new[] { "|&|" }, StringSplitOptions.None);
                                    WebScanParam.SynchronizeScanResult resultData = new WebScanParam.SynchronizeScanResult
                                    {
                                        szScanImageList = szScanImageList,
                                        szOCRResultList = szOCRList,
                                        szExceptionRet = Marshal.PtrToStringUni(szExecption)
                                    };
                                    sendReturn(enErrCode, JsonConvert.SerializeObject(resultData), receiveJson.func, new String[0]);
                                    return;
                                }
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_ReadImageByFileName"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteTokenName = token.SelectToken("data").SelectToken("filename");
                            JToken remoteTokenCmd = token.SelectToken("data").SelectToken("command");
                            JToken remoteTokenBase = token.SelectToken("data").SelectToken("base64enc");
                            bool base64 = false;
                            if (remoteTokenBase != null)
                                base64 = remoteTokenBase.ToObject<bool>();
                            else
                                base64 = false;
                            if (remoteTokenName != null && remoteTokenCmd != null)
                            {
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetFilePath(
                                remoteTokenName.ToObject<string>(),
                                out IntPtr szFilePath);
                                if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                {
                                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_SynchronizeReadImage(
                                    remoteTokenCmd.ToObject<string>(),
                                    Marshal.PtrToStringUni(szFilePath),
                                    out IntPtr szRedogizedpath,
                                    out IntPtr szOCRResult,
                                    out IntPtr szExecption
                                    );

                                    // convert to base64
                                    String szFileDataBase64 = "";
                                    String szScanImagelist = Marshal.PtrToStringUni(szRedogizedpath);
                                    String szOCRResultlist = Marshal.PtrToStringUni(szOCRResult);
                                    String[] szScanImageList = szScanImagelist.Split(new[] { "|&|" }, StringSplitOptions.None);
                                    String[] szOCRList = szOCRResultlist.Split(new[] { "|&|" }, StringSplitOptions.None);

                                    if (base64 && File.Exists(Marshal.PtrToStringUni(szFilePath)))
                                    {
                                        Byte[] arrFileData = File.ReadAllBytes(Marshal.PtrToStringUni(szFilePath));
                                        szFileDataBase64 = Convert.ToBase64String(arrFileData);
                                    }

                                    WebScanParam.CallbackFileSavedWeb fileJson = new WebScanParam.CallbackFileSavedWeb
                                    {
                                        name = remoteTokenName.ToObject<string>(),
                                        base64 = szFileDataBase64,
                                        recognizedata = szOCRList[0]
                                    };
                                    sendReturn(enErrCode, JsonConvert.SerializeObject(fileJson), receiveJson.func, new String[0]);
                                    return;
                                }
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (Exception ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_ExportReadImageByFileName"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteTokenName = token.SelectToken("data").SelectToken("filename");
                            JToken remoteTokenCmd = token.SelectToken("data").SelectToken("command");
                            JObject obCmd = remoteTokenCmd != null ? JObject.Parse(remoteTokenCmd.ToObject<string>()) : null;
                            JToken remoteTokenFmt = obCmd?.SelectToken("imagefmt");
                            if (remoteTokenName != null && remoteTokenCmd != null && remoteTokenFmt != null)
                            {
                                String szExportFileName = remoteTokenName.ToObject<string>().Substring(0, remoteTokenName.ToObject<string>().LastIndexOf(".")) + "."+(remoteTokenFmt.ToObject<string>());
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetFilePath(
                                remoteTokenName.ToObject<string>(),
                                out IntPtr szFilePath);
                                if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                {
                                    String szPath = Marshal.PtrToStringUni(szFilePath);
                                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_SynchronizeReadImage(
                                    remoteTokenCmd.ToObject<string>(),
                                    szPath,
                                    out IntPtr szRedogizedpath,
                                    out IntPtr szOCRResult,
                                    out IntPtr szExecption
                                    );
                                    // convert to base64
                                    String szFileDataBase64 = "";
                                    String szScanImagelist = Marshal.PtrToStringUni(szRedogizedpath);
                                    String[] szScanImageList = szScanImagelist.Split(new[] { "|&|" }, StringSplitOptions.None);
                                    if (File.Exists(szScanImageList[0]))
                                    {
                                        Byte[] arrFileData = File.ReadAllBytes(szScanImageList[0]);
                                        szFileDataBase64 = Convert.ToBase64String(arrFileData);
                                        // The exported file is removed after encoding, so the
                                        // base64 field is the only copy the client gets.
                                        File.Delete(szScanImageList[0]);
                                    }
                                    else if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                    {
                                        enErrCode = ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_OCR_TOOL_NOT_SUPPORT;
                                        szExportFileName = "";
                                    }
                                    WebScanParam.CallbackFileSavedWeb fileJson = new WebScanParam.CallbackFileSavedWeb
                                    {
                                        name = szExportFileName,
                                        base64 = szFileDataBase64,
                                        recognizedata = ""
                                    };
                                    sendReturn(enErrCode, JsonConvert.SerializeObject(fileJson), receiveJson.func, new String[0]);
                                    return;
                                }
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_GetCertificatePermission"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("data-type");
                            if (remoteToken != null)
                            {
                                // data-type is cast to the permission enum without a range check;
                                // the library's string result becomes the message.
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetCertificatePermission(out IntPtr szFilePath, (ENUM_PERMISSION_DATA_TYPE)remoteToken.ToObject<int>());
                                sendReturn(enErrCode, Marshal.PtrToStringUni(szFilePath), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_RecycleSaveFolder"))
                {

                    // Pass-through of the library's folder recycling result.
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_RecycleSaveFolder();
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_CloseDevice"))
                {
                    // Pass-through close; the reply carries its result code.
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_CloseDevice();
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_GetLastErrorCode"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            // The message is the library's description of the requested
                            // error-code, written into a 260-byte UTF-16 buffer, while err_code is
                            // the lookup call's own result.
                            JToken remoteToken = token.SelectToken("data").SelectToken("error-code");
                            if (remoteToken != null)
                            {
                                IntPtr szErrMsg = Marshal.AllocHGlobal(260);
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetLastErrorCode((ENUM_LIBWFX_ERRCODE)remoteToken.ToObject<int>(), szErrMsg);
                                sendReturn(enErrCode, Marshal.PtrToStringUni(szErrMsg), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_IsWindowExist"))
                {
                    // Always replies SUCCESS; the message is bool.ToString, so "True" or "False"
                    // with a capital letter.
                    bool isWinExist = m_DeviceWrapper.m_pfnLibWFX_IsWindowExist("") ? true : false;
                    sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS, isWinExist.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_GetServerIPs"))
                {
                    // Remote mode is switched on before the call; WriteLog's filter on this
                    // function name keeps these replies out of the native log.
                    m_bRemoteMode = true;
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetServerIPs(out IntPtr szIPList, ENUM_LIBWFX_INTERFACE.LIBWFX_INTERFACE_SDK);
                    sendReturn(enErrCode, Marshal.PtrToStringUni(szIPList), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_SetServerIPs"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("ip");
                            if (remoteToken != null)
                            {
                                // The ip string goes to the library unchanged.
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_SetServerIPs(remoteToken.ToObject<string>());
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);

                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_GetFileList"))
                {
                    // The library's JSON array of names is sent through arrMsg, so a non-empty
                    // list arrives as an array message; an empty list makes sendReturn fall back
                    // to the code's name as the message.
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetFileList(out IntPtr szFileList);
                    String[] szFileListStr = JsonConvert.DeserializeObject<String[]>(Marshal.PtrToStringUni(szFileList));
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, szFileListStr);
                }
                else if (receiveJson.func.Equals("LibWFX_GetFileData"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("filename");
                            if (remoteToken != null)
                            {
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetFilePath(remoteToken.ToObject<string>(), out IntPtr szFilePath);
                                String szFilePathFull = "";
                                String szRecognizedata = "";
                                try
                                {
                                    if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                    {
                                        String szFilePathStr = Marshal.PtrToStringUni(szFilePath);
                                        if (szFilePathStr.Contains(".jpg") ||
                                        szFilePathStr.Contains(".jpeg") ||
                                        szFilePathStr.Contains(".bmp") ||
                                        szFilePathStr.Contains(".png") ||
                                        szFilePathStr.Contains(".gif") ||
                                        szFilePathStr.Contains(".tif") ||
                                        szFilePathStr.Contains(".tiff"))
                                        {
                                            Byte[] arrFileData = File.ReadAllBytes(szFilePathStr);
                                            szFilePathFull = Convert.ToBase64String(arrFileData);

                                        }
                                        else if (szFilePathStr.Contains(".json") ||
                                        szFilePathStr.Contains(".txt") ||
                                        szFilePathStr.Contains(".csv") ||
                                        szFilePathStr.Contains(".xml") ||
                                        szFilePathStr.Contains(".rtf"))
                                        {
                                            szRecognizedata = System.IO.File.ReadAllText(szFilePathStr);
                                        }
                                        else if (szFilePathStr.Contains(".pdf"))
                                        {
                                            Byte[] arrFileData = File.ReadAllBytes(szFilePathStr);
                                            szFilePathFull = Convert.ToBase64String(arrFileData);
                                        }
                                        WebScanParam.CallbackFileSavedWeb fileJson = new WebScanParam.CallbackFileSavedWeb
                                        {
                                            name = remoteToken.ToObject<string>(),
                                            base64 = szFilePathFull,
                                            recognizedata = szRecognizedata
                                        };
                                        sendReturn(enErrCode, JsonConvert.SerializeObject(fileJson), receiveJson.func, new String[0]);
                                    }
                                    else
                                        sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                    return;
                                }
                                catch (Exception ex)
                                {
                                    sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                                }
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_DeleteFile"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("filename");
                            if (remoteToken != null)
                            {
                                enErrCode = ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS;
                                if (remoteToken.Type == JTokenType.Array)
                                {
                                    String[] szFileNames = remoteToken.ToObject<string[]>();
                                    foreach (string szfilename in szFileNames)
                                    {
                                        enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetFilePath(szfilename, out IntPtr szFilePath);
                                        try
                                        {
                                            if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                            {
                                                String szFilePathStr = Marshal.PtrToStringUni(szFilePath);
                                                // File.Delete does not throw for a path that no
                                                // longer exists; other failures send their own
                                                // FORMAT_NOT_SUPPORT reply and the loop goes on to
                                                // the next name.
                                                File.Delete(szFilePathStr);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                                        }
                                    }
                                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                    return;
                                }
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if (receiveJson.func.Equals("LibWFX_StopScan"))
                {
                    // Stop, pause and resume below are pass-throughs that reply with the library's
                    // result code.
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_StopScan();
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_PauseScan"))
                {
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_PauseScan();
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_ResumeScan"))
                {
                    enErrCode = m_DeviceWrapper.m_pfnLibWFX_ResumeScan();
                    sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                }
                else if (receiveJson.func.Equals("LibWFX_GetDeviceCapability"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteTokenName = token.SelectToken("data").SelectToken("device-name");
                            if (remoteTokenName != null)
                            {
                                // Queries capabilities for the named device; on success the values
                                // are sent as a GetDeviceCapability JSON text with the source type
                                // as its integer, otherwise only the code's name.
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_GetDeviceCapability(
                                remoteTokenName.ToObject<string>(),
                                out ENUM_LIBWFX_SOURCETYPE enSourceType,
                                out bool bDuplex,
                                out bool bJpegTransfer,
                                out int nDPI,
                                out int nMaxPaperSizeX,
                                out int nMaxPaperSizeY,
                                out bool bLongPaperSupport
                                );
                                try
                                {
                                    if (enErrCode == ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_SUCCESS)
                                    {
                                        WebScanParam.GetDeviceCapability fileJson = new WebScanParam.GetDeviceCapability
                                        {
                                            devicename = remoteTokenName.ToObject<string>(),
                                            source = (int)enSourceType,
                                            duplex = bDuplex,
                                            jpegtransfer = bJpegTransfer,
                                            dpi = nDPI,
                                            max_papersize_x = nMaxPaperSizeX,
                                            max_papersize_y = nMaxPaperSizeY,
                                            longpaper = bLongPaperSupport
                                        };
                                        sendReturn(enErrCode, JsonConvert.SerializeObject(fileJson), receiveJson.func, new String[0]);
                                    }
                                    else
                                        sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                    return;
                                }
                                catch (JsonException ex)
                                {
                                    sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                                }
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else if(receiveJson.func.Equals("LibWFX_WriteAPLog"))
                {
                    try
                    {
                        if (token.SelectToken("data") != null)
                        {
                            JToken remoteToken = token.SelectToken("data").SelectToken("log");
                            if (remoteToken != null)
                            {
                                // Writes the client's log text into the native log and replies
                                // with the write result.
                                enErrCode = m_DeviceWrapper.m_pfnLibWFX_WriteAPLog(remoteToken.ToObject<string>());
                                sendReturn(enErrCode, enErrCode.ToString(), receiveJson.func, new String[0]);
                                return;
                            }
                        }
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                    catch (JsonReaderException ex)
                    {
                        sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);
                    }
                }
                else
                    sendReturn(ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT, ENUM_LIBWFX_ERRCODE.LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT.ToString(), receiveJson.func, new String[0]);

            }
            
        }

        /// <summary>
        /// Event callback handed to the library through SetProperty, so it can run off the UI
        /// thread and reaches the window through THIS and the Dispatcher helpers. For the five
        /// listed events the message is nParam as decimal text; for all others it is the event's
        /// name.
        /// </summary>
        public static void LibWFXCallBack_Event(ENUM_LIBWFX_EVENT_CODE enEventCode, int nParam, IntPtr pUserDef)
        {
            THIS.DispatcherWriteLog(enEventCode.ToString());
            switch (enEventCode)
            {
                case ENUM_LIBWFX_EVENT_CODE.LIBWFX_EVENT_PAPER_DETECTED:
                case ENUM_LIBWFX_EVENT_CODE.LIBWFX_EVENT_SCAN_PROGRESS:
                case ENUM_LIBWFX_EVENT_CODE.LIBWFX_EVENT_WARMUP_COUNTDOWN:
                case ENUM_LIBWFX_EVENT_CODE.LIBWFX_EVENT_BUTTON_DETECTED:
                case ENUM_LIBWFX_EVENT_CODE.LIBWFX_EVENT_UVSECURITY_DETECTED:
                    THIS.DispatcherSendCallback((int)enEventCode, nParam.ToString(), "LIBWFX_EVENT_CODE");
                    break;
                default:
                    THIS.DispatcherSendCallback((int)enEventCode, enEventCode.ToString(), "LIBWFX_EVENT_CODE");
                    break;
            }
        }

        /// <summary>
        /// Notify callback handed to StartScan and AsynchronizeReadImage. Image-done notifications
        /// are recorded (or sent at once in velnorix mode), scan end flushes the recorded batch as
        /// image-done callbacks and then sends the end, and exceptions are forwarded, with PDF/TIFF
        /// save completions counted toward a deferred end.
        /// </summary>
        public static void LibWFXCallBack_Notify(ENUM_LIBWFX_NOTIFY_CODE enNotifyCode, IntPtr pUserDef, IntPtr pParam1, IntPtr pParam2)
        {
            if (enNotifyCode == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_IMAGE_DONE || enNotifyCode == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_SHOWPATHONLY)
            {
                // Null pointers become empty strings, so the checks below never see null.
                String szFilePath = pParam1 != IntPtr.Zero ? Marshal.PtrToStringUni(pParam1) : "";
                String szRecognizedata = pParam2 != IntPtr.Zero ? Marshal.PtrToStringUni(pParam2) : "";

                // A path is recorded only for IMAGE_DONE, when the file exists or names a document
                // type, and when it is not already in the list. A duplicate or show-path-only
                // notification still adds its recognition text if longer than one character, which
                // is how the two lists can drift apart.
                if ((File.Exists(szFilePath) || szFilePath.Contains(".pdf") || szFilePath.Contains(".tif") || szFilePath.Contains(".ofd") || szFilePath.Contains(".txt") || szFilePath.Contains(".rtf") ||
                        szFilePath.Contains(".xls") || szFilePath.Contains(".xml") || szFilePath.Contains(".docx") || szFilePath.Contains(".xlsx") || szFilePath.Contains(".pptx") || szFilePath.Contains(".epub")) &&
                        !THIS.m_szImagePathList.Contains(szFilePath) && enNotifyCode!=ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_SHOWPATHONLY)
                    {
                        THIS.m_szImagePathList.Add(szFilePath);
                        THIS.m_szRecognizeDataList.Add(szRecognizedata);
                    }
                else if (szRecognizedata.Length > 1)
                        THIS.m_szRecognizeDataList.Add(szRecognizedata);

                // velnorix mode sends each image as soon as it is done; the batch lists still
                // receive the original path above.
                if (THIS.m_bvelnorix)
                {
                    String szFileDataBase64 = "";
                    String szFilePathScanJpg = "";
                    if (THIS.m_base64enc && File.Exists(szFilePath))
                    {
                        // Looks for a sibling thumbnail first: C:\s\img01.jpg becomes
                        // C:\s\img01_thumbnail.jpg, and the full file is used only when no
                        // thumbnail exists.
                        szFilePathScanJpg = szFilePath.Substring(0, szFilePath.LastIndexOf("."));
                        szFilePathScanJpg += "_thumbnail";
                        szFilePathScanJpg += szFilePath.Substring(szFilePath.LastIndexOf("."), szFilePath.Length - szFilePath.LastIndexOf("."));
                        if(File.Exists(szFilePathScanJpg))
                        {
                            Byte[] arrFileData = File.ReadAllBytes(szFilePathScanJpg);
                            szFileDataBase64 = THIS.m_base64enc ? Convert.ToBase64String(arrFileData) : "";
                            arrFileData = null;
                        }
                        else
                        {
                            Byte[] arrFileData = File.ReadAllBytes(szFilePath);
                            szFileDataBase64 = THIS.m_base64enc ? Convert.ToBase64String(arrFileData) : "";
                            arrFileData = null;
                        }
                    }
                    // The file is read before Rename moves it, so the encoding still finds it; the
                    // callback names the renamed path, or the original when renaming failed.
                    String szRename = THIS.Rename(szFilePath);
                    var fileJson = new WebScanParam.CallbackFileSavedWeb
                    {
                        name = szRename,
                        base64 = szFileDataBase64,
                        recognizedata = ""
                    };
                    // Indented JSON text; sendCallback serializes this notification type with
                    // Newtonsoft.Json.
                    THIS.sendCallback((int)enNotifyCode, JsonConvert.SerializeObject(fileJson, Newtonsoft.Json.Formatting.Indented), enNotifyCode.ToString());
                }
            }
            else if (enNotifyCode == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_END)
            {
                // In velnorix mode the images were already sent, so only the end notification is
                // forwarded and nothing is marked or cleared.
                if (THIS.m_bvelnorix)
                {
                    THIS.sendCallback((int)enNotifyCode, "", enNotifyCode.ToString());
                    return;
                }
                THIS.m_bNotifyEnd = true;
                if (THIS.m_szImagePathList.Count > 0)
                {
                    // When the first recorded path is a document type, nothing is sent here; the
                    // end callback is left to the PDF/TIFF save-finished handling below, which
                    // needs m_bNotifyEnd set just above.
                    if (THIS.m_szImagePathList[0].Contains(".pdf") || THIS.m_szImagePathList[0].Contains(".tif") || THIS.m_szImagePathList[0].Contains(".ofd") ||
                    THIS.m_szImagePathList[0].Contains(".txt") || THIS.m_szImagePathList[0].Contains(".rtf") || THIS.m_szImagePathList[0].Contains(".xls") ||
                    THIS.m_szImagePathList[0].Contains(".xml") || THIS.m_szImagePathList[0].Contains(".docx") || THIS.m_szImagePathList[0].Contains(".xlsx") ||
                    THIS.m_szImagePathList[0].Contains(".pptx") || THIS.m_szImagePathList[0].Contains(".epub"))
                        return;
                }
                // With no paths the recognition list sets the count, so an OCR-only batch of three
                // entries sends three image-done callbacks with empty names.
                int nSendCount = THIS.m_szImagePathList.Count > 0 ? THIS.m_szImagePathList.Count : THIS.m_szRecognizeDataList.Count;
                for (int j = 0; j < nSendCount; j++)
                {
                    String szFilePath = "";
                    String szFileDataBase64 = "";
                    String szFilePathScanJpg = "";
                    if (THIS.m_szImagePathList.Count > 0)
                        szFilePath = THIS.m_szImagePathList[j];
                    if (THIS.m_base64enc && File.Exists(szFilePath))
                    {
                        szFilePathScanJpg = szFilePath.Substring(0, szFilePath.LastIndexOf("."));
                        szFilePathScanJpg += "_thumbnail";
                        szFilePathScanJpg += szFilePath.Substring(szFilePath.LastIndexOf("."), szFilePath.Length - szFilePath.LastIndexOf("."));
                        if (File.Exists(szFilePathScanJpg))
                        {
                            Byte[] arrFileData = File.ReadAllBytes(szFilePathScanJpg);
                            szFileDataBase64 = THIS.m_base64enc ? Convert.ToBase64String(arrFileData) : "";
                            arrFileData = null;
                        }
                        else
                        {
                            Byte[] arrFileData = File.ReadAllBytes(szFilePath);
                            szFileDataBase64 = THIS.m_base64enc ? Convert.ToBase64String(arrFileData) : "";
                            arrFileData = null;
                        }
                    }

                    String szRecognizedata = "";
                    // Recognition text is taken by the same index j as the path; in remote mode it
                    // is replaced by "savefile" when SaveRecognizeFiles is on, or left empty.
                    if (!THIS.m_bRemoteMode && THIS.m_szRecognizeDataList.Count > 0)
                        szRecognizedata = THIS.m_szRecognizeDataList[j];
                    else if (THIS.m_bSaveRecognizeFile)
                        szRecognizedata = "savefile";

                    var fileJson = new WebScanParam.CallbackFileSavedWeb
                    {
                        name = szFilePath,
                        base64 = szFileDataBase64,
                        recognizedata = szRecognizedata
                    };
                    var fileJsonLog = new WebScanParam.CallbackFileSavedWeb
                    {
                        name = szFilePath,
                        base64 = "",
                        recognizedata = szRecognizedata
                    };
                    // Each item goes out as IMAGE_DONE with notify_code 0, and the logged copy
                    // drops the base64 data.
                    THIS.sendCallback_maskbase64inlog(0, JsonConvert.SerializeObject(fileJson), ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_IMAGE_DONE.ToString(), JsonConvert.SerializeObject(fileJsonLog));
                }
                // The lists are cleared before the end callback, so the next batch starts empty.
                THIS.m_szRecognizeDataList.Clear();
                THIS.m_szImagePathList.Clear();
                THIS.DispatcherSendCallback((int)enNotifyCode, "", enNotifyCode.ToString());

            }
            else if (enNotifyCode == ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_EXCEPTION)
            {
                // pParam1 carries the exception code as an integer in the pointer value and
                // pParam2 UTF-16 text; the exception is forwarded to the client before any further
                // handling.
                ENUM_LIBWFX_EXCEPTION_CODE enExceptionCode = (ENUM_LIBWFX_EXCEPTION_CODE)(int)pParam1;
                THIS.sendCallback((int)enNotifyCode, Marshal.PtrToStringUni(pParam2), enNotifyCode.ToString());

                //pdf filesave notify
                if (enExceptionCode == ENUM_LIBWFX_EXCEPTION_CODE.LIBWFX_EXC_PDF_SAVE_FINSIHED || enExceptionCode == ENUM_LIBWFX_EXCEPTION_CODE.LIBWFX_EXC_TIFF_SAVE_FINSIHED)
                {

                    // For a PDF/TIFF save completion pParam2 is treated as the saved file's path
                    // and sent as an IMAGE_DONE callback with the first recognition entry. With
                    // two recorded pages, an end already seen and two completions, the second
                    // makes 2 equal 2 and the end goes out with notify_code 1.
                    THIS.m_nPDF_TIF_FINISH_COUNT++;
                    var pdfFilePath = Marshal.PtrToStringUni(pParam2);
                    String szFileDataBase64 = "";
                    if (THIS.m_base64enc && File.Exists(pdfFilePath))
                    {
                        Byte[] arrFileData = File.ReadAllBytes(pdfFilePath);
                        szFileDataBase64 = THIS.m_base64enc ? Convert.ToBase64String(arrFileData) : "";
                        arrFileData = null;
                    }
                    String szRecognizedata = "";
                    if (THIS.m_szRecognizeDataList.Count > 0)
                        szRecognizedata = THIS.m_szRecognizeDataList[0];
                    var fileJson = new WebScanParam.CallbackFileSavedWeb
                    {
                        name = pdfFilePath,
                        base64 = szFileDataBase64,
                        recognizedata = szRecognizedata
                    };
                    var fileJsonLog = new WebScanParam.CallbackFileSavedWeb
                    {
                        name = pdfFilePath,
                        base64 = "",
                        recognizedata = szRecognizedata
                    };
                    THIS.sendCallback_maskbase64inlog(0, JsonConvert.SerializeObject(fileJson), ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_IMAGE_DONE.ToString(), JsonConvert.SerializeObject(fileJsonLog));
                    // Completions that arrive before the scan-end notification are counted but
                    // cannot send the end, because m_bNotifyEnd is still false.
                    if (THIS.m_bNotifyEnd && THIS.m_szImagePathList.Count == THIS.m_nPDF_TIF_FINISH_COUNT)
                    {
                        THIS.m_nPDF_TIF_FINISH_COUNT = 0;
                        THIS.m_bNotifyEnd = false;
                        THIS.m_szImagePathList.Clear();
                        THIS.m_szRecognizeDataList.Clear();
                        THIS.DispatcherSendCallback(1, "", ENUM_LIBWFX_NOTIFY_CODE.LIBWFX_NOTIFY_END.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Finds processes listening on a port through netstat and kills those whose process name
        /// contains nodeName, returning how many were killed. Netstat output is filtered by
        /// substring, so other lines containing the port's digits can yield PIDs, and the name
        /// check limits which of them are killed.
        /// </summary>
        public int kill_port(int port = 17778, string nodeName = "node")
        {
            int count = 0;
            // 创建进程对象
            Process process = new Process();
            // The shell is started hidden with standard input and output redirected, which
            // GetPidByPort needs to feed it the command and read the result.
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;

            List<int> pidList = this.GetPidByPort(process, port);

            if (pidList.Count == 0)
            {
                Console.Write("no process");
                return count;
            }

            foreach (int pid in pidList)
            {
                // A PID may belong to a process that has already exited or cannot be opened; such
                // errors are printed and the loop continues.
                try
                {
                    // 杀掉进程
                    Process p = Process.GetProcessById(pid);
                    if (p != null)
                    {
                        if (p.ProcessName.Contains(nodeName))
                        {
                            Console.WriteLine("kill process: " + pid);
                            p.Kill();
                            count++;
                        }
                    }


                }
                catch
                {
                    Console.WriteLine("process not exist!");
                }
            }
            Console.WriteLine("done!");
            return count;
        }

        /// <summary>
        /// 根据端口号获取进程pid
        /// </summary>
        private List<int> GetPidByPort(Process p, int port)
        {
            int pid;
            bool b = true;
            List<int> pidList = new List<int>();
            // 获取端口对应的进程命令
            String command = String.Format(@"netstat -ano|find ""{0}""", port);
            // 启动进程
            p.Start();
            // Appending "&exit" makes the shell exit after the command, so the output stream
            // reaches its end.
            p.StandardInput.WriteLine(command + "&exit");
            // 获取进程返回
            StreamReader reader = p.StandardOutput;
            string line = reader.ReadLine();

            while (!reader.EndOfStream)
            {
                line = line.Trim();

                // 通过TCP协议过滤，获取最后一列PID
                if (line.Length > 0 && (line.Contains(@"TCP") || line.Contains(@"UDP")))
                {
                    Regex reg = new Regex(@"\s+");
                    string[] item = reg.Split(line);
                    if (item.Length >= 4)
                    {
                        // A non-numeric last column is skipped, and each PID is kept once.
                        b = int.TryParse(item[item.Length - 1], out pid);
                        if (b && !pidList.Contains(pid))
                        {
                            if (!pidList.Contains(pid))
                                pidList.Add(pid);
                        }
                    }
                }

                line = reader.ReadLine();
            }

            // Output is read to its end before waiting for exit, so the child cannot block on a
            // full output pipe while this thread waits.
            p.WaitForExit();
            reader.Close();
            p.Close();

            return pidList;

        }

        /// <summary>
        /// True when the text deserializes into GeneralCmd_Receive; any JsonException, including a
        /// top-level array, gives false. OnMessage rules out null and empty text before calling it.
        /// </summary>
        private static bool IsValidJson(string jsonString)
        {
            try
            {
                WebScanParam.GeneralCmd_Receive receiveJson = JsonConvert.DeserializeObject<WebScanParam.GeneralCmd_Receive>(jsonString);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Closing the window only hides it to the tray; the process ends through the tray menu's
        /// Exit.
        /// </summary>
        private void Main_Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.WindowState = WindowState.Minimized;
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Opens the window from the tray, centred, and refreshes the startup checkbox from the
        /// registry each time.
        /// </summary>
        private void nIconMax_Click(object sender, EventArgs e)
        {
            this.WindowState = WindowState.Maximized;  //maximized
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;  //center
            this.Show();
            this.WindowState = WindowState.Normal;
            InitStartupBox();
        }

        /// <summary>
        /// Releases the device if the library is loaded, force-kills the monitor executable named
        /// in the arguments, stops and joins ProcessThread, then exits.
        /// </summary>
        private void nIconClose_Click(object sender, EventArgs e)
        {
            try
            {
                if (m_DeviceWrapper.hLibModule != IntPtr.Zero)
                {
                    m_DeviceWrapper.m_pfnLibWFX_CloseDevice();
                    m_DeviceWrapper.m_pfnLibWFX_DeInit();
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = "taskkill",
                    Arguments = $"/f /im {"WebfxMonitor.exe"}",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };

                Process process = new Process { StartInfo = processStartInfo };

                process.Start();
                process.WaitForExit();

                // The polling loop sees the cleared flag within one pass, so Join returns after at
                // most about one 100 ms sleep plus the pass in progress.
                m_bProcessisRunning = false;
                m_ProcessThread.Join();
                // Main_Window_Closing cancels this close, so Environment.Exit is what actually
                // ends the process.
                this.Close();
                Environment.Exit(0);
            }
            catch (JsonException ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }


        private void nIconActivate_Click(object sender, EventArgs e)
        {
            // The install path and executable name are joined directly, so the install path needs
            // its own trailing separator.
            ProcessStartInfo startInto = new ProcessStartInfo()
            {
                FileName = m_DeviceWrapper.m_szSdkInstallPath + m_DeviceWrapper.REGISTER_EXENAME
            };

            try
            {
                Process p = Process.Start(startInto);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }

        private void nIconCalibrate_Click(object sender, EventArgs e)
        {
            // The device is closed and the library deinitialised first, so this process no longer
            // holds it while the calibration tool runs.
            if (m_DeviceWrapper.hLibModule != IntPtr.Zero)
            {
                m_DeviceWrapper.m_pfnLibWFX_CloseDevice();
                m_DeviceWrapper.m_pfnLibWFX_DeInit();
            }
            String szCalibratePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "CalibrationTool.exe");
            Process.Start(szCalibratePath);
        }

        //rename by front back naming
        String Rename(String szOriFilePath)
        {
            // Inserts "_front" or "_rear" before the extension and moves the file. With source
            // type 0 and counter 0, C:\s\img.jpg becomes C:\s\img_front.jpg, and the next becomes
            // _rear; types 1 and 2 always pick front and rear. Any failure, such as an existing
            // target, returns the original path and leaves the counter unchanged.
            try
            {
                String szNewFilePath = "";
                String szFileExtension = System.IO.Path.GetExtension(szOriFilePath);
                String szOFPath = szOriFilePath.Substring(0, szOriFilePath.LastIndexOf("."));
                //0.unknow 1.front 2.rear
                if (m_nSourceType == 1 || (m_nSourceType == 0 && THIS.m_nPicCountForRename % 2 == 0))
                    szNewFilePath = szOFPath + "_front" + szFileExtension;
                else if (m_nSourceType == 2 || (m_nSourceType == 0 && THIS.m_nPicCountForRename % 2 != 0))
                    szNewFilePath = szOFPath + "_rear" + szFileExtension;
                File.Move(szOriFilePath, szNewFilePath);
                m_nPicCountForRename++;
                return szNewFilePath;
            }
            catch (Exception ex)
            {
                return szOriFilePath;
            }
        }

        void SetAutoScanOff()
        {
            // Needs both values recorded by a successful SetProperty; without them nothing is
            // sent.
            if (m_szDeviceName.Length == 0 || m_szSource.Length == 0)
                return;

            try
            {
                // Sends only device-name, source and autoscan false through the same SetProperty
                // entry point as client requests; the result is ignored.
                DefaultCommand command = new DefaultCommand
                {
                    DeviceName = m_szDeviceName,
                    source = m_szSource,
                    autoscan = false
                };
                String json = JsonConvert.SerializeObject(command);
                m_DeviceWrapper.m_pfnLibWFX_SetProperty(json, m_CBEvent, new System.Windows.Interop.WindowInteropHelper(this).Handle);
            }
            catch (JsonException ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Minimal property payload for SetAutoScanOff; JsonProperty maps DeviceName to
        /// "device-name", the key the SetProperty handler reads from requests.
        /// </summary>
        public class DefaultCommand
        {
            [JsonProperty("device-name")]
            public String DeviceName { get; set; }
            public string source { get; set; }
            public bool autoscan { get; set; }
        }

        /// <summary>
        /// Sets the startup checkbox from the local-machine registry. It becomes checked when the
        /// Run subkey opens, then unchecked when the StartupApproved value "WebFXScan2" exists with
        /// first byte 3 or 1. Any exception, including access denied, leaves the checkbox as it
        /// was.
        /// </summary>
        private void InitStartupBox()
        {
            try
            {
                RegistryView registryView;
                // The Run key is opened in the view matching the process bitness and the
                // StartupApproved key in the view matching the OS bitness.
                if (Environment.Is64BitProcess)
                    registryView = RegistryView.Registry64;
                else
                    registryView = RegistryView.Registry32;

                RegistryView registryViewSoftware;
                if (Environment.Is64BitOperatingSystem)
                    registryViewSoftware = RegistryView.Registry64;
                else
                    registryViewSoftware = RegistryView.Registry32;

                string runName, runApproveName;
                // A 32-bit process on 64-bit Windows reads the WOW6432Node Run key and the Run32
                // approval key instead of the plain ones.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    runName = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
                    runApproveName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32";
                }
                else
                {
                    runName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                    runApproveName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
                }
                using (RegistryKey registryBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                {
                    using (RegistryKey approveBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryViewSoftware))
                    {

                        using (RegistryKey registryKey = registryBaseKey.OpenSubKey(runName, false))
                        {
                            using (RegistryKey approveKey = approveBaseKey.OpenSubKey(runApproveName, false))
                            {
                                if (registryKey != null)
                                {
                                    checkBoxStartup.IsChecked = true;
                                    if (approveBaseKey != null)
                                    {
                                        var ret = (byte[])approveKey.GetValue("WebFXScan2");
                                        if (ret != null)
                                        {
                                            if (ret[0] == 3 || ret[0] == 1)
                                                checkBoxStartup.IsChecked = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Arguments for the startup helper; name, platform and path are wrapped in literal quotes
        /// before serialization, so the JSON strings carry escaped quote characters.
        /// </summary>
        public class StartupCommand
        {
            public String name { get; set; }
            public bool enable { get; set; }
            public String platform { get; set; }
            public String path { get; set; }

        }

        /// <summary>
        /// Sends the checkbox's new state, already toggled by the click, to AutoWebFXScan2.exe as a
        /// JSON command line and waits for it. Exit code 2 shows a permission message and any other
        /// non-zero code is shown as a number; the checkbox is left as clicked.
        /// </summary>
        private void checkBoxStartup_Click(object sender, RoutedEventArgs e)
        {
            String szFilePath = Assembly.GetExecutingAssembly().Location;

            try
            {
                StartupCommand command = new StartupCommand
                {
                    name = "\"WebFXScan2\"",
                    enable = checkBoxStartup.IsChecked == true,
                    platform = Environment.Is64BitProcess ? "\"x64\"" : "\"x86\"",
                    path = "\"" + szFilePath + "\""
                };

                String json = JsonConvert.SerializeObject(command);
                // With UseShellExecute true, CreateNoWindow has no effect, and the helper may open
                // its own window.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = AppDomain.CurrentDomain.BaseDirectory + "\\AutoWebFXScan2.exe",
                    UseShellExecute = true,
                    RedirectStandardError = false,
                    CreateNoWindow = true,
                    Arguments = json
                };
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    int exitCode = process.ExitCode;
                    if (exitCode == 2)
                        System.Windows.MessageBox.Show("You do not have the necessary permissions to modify startup setting.");
                    else if (exitCode != 0)
                        System.Windows.MessageBox.Show($"The process exited with code: {exitCode}");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"The process could not be started: {ex.Message}");
            }
        }

        /// <summary>
        /// websocket-sharp creates one instance per connection on m_szProtocol. Only the first
        /// session to open while no owner exists takes ownership; ownership is never handed over
        /// later. If client A owns and B connects, B's calls get SERVER_OCCUPIED, and after A
        /// closes B still gets it because ownership is claimed only in OnOpen.
        /// </summary>
        public class NotifyBehavior : WebSocketBehavior
        {
            protected override void OnOpen()
            {
                // Open and close are logged only outside remote mode.
                if (!MainWindow.THIS.m_bRemoteMode)
                    MainWindow.THIS.DispatcherWriteLog("server open");
                // An existing owner is kept; later sessions connect but stay non-owners.
                if (MainWindow.THIS.m_szConnectID.Length == 0)
                {
                    MainWindow.THIS.m_szConnectID = ID;
                    MainWindow.THIS.m_nTimer = 0;
                }
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Empty, non-JSON or ID-less messages are dropped without a reply.
                if (e.Data == null || e.Data.Length == 0 || !MainWindow.IsValidJson(e.Data) || ID.Length == 0)
                    return;

                // Outside remote mode only the owner's messages are queued; in remote mode any
                // session's messages are, as long as an owner exists. With no owner every message
                // gets the occupied reply.
                if ((!MainWindow.THIS.m_szConnectID.Equals(ID) && !MainWindow.THIS.m_bRemoteMode) || MainWindow.THIS.m_szConnectID.Length == 0)
                {
                    WebScanParam.GeneralCmd_Receive receiveJson = JsonConvert.DeserializeObject<WebScanParam.GeneralCmd_Receive>(e.Data);
                    JObject token = JObject.Parse(e.Data);
                    // Only "call" messages from non-owners get a reply, sent straight to the
                    // sender's ID rather than the owner.
                    if ("call".Equals(receiveJson.type))
                    {
                        // The error code is given as the literal 1014 together with the
                        // LIBWFX_ERRCODE_SERVER_OCCUPIED name.
                        WebScanParam.GeneralCmd_DataString returnJson = new WebScanParam.GeneralCmd_DataString
                        {
                            type = "return",
                            func = receiveJson.func,
                            data = new WebScanParam.DataObject_String()
                            {
                                err_code = 1014,
                                message = "LIBWFX_ERRCODE_SERVER_OCCUPIED"
                            }
                        };
                        String szJson = System.Text.Json.JsonSerializer.Serialize<WebScanParam.GeneralCmd_DataString>(returnJson);
                        MainWindow.THIS.sendMessageByid(szJson, ID);
                    }
                }
                else
                {
                    // Runs on the WebSocket thread; the mutex pairs with ProcessThread's dequeue.
                    MainWindow.m_mutReceive.WaitOne();
                    MainWindow.m_ReqQueue.Enqueue(e.Data);
                    MainWindow.m_mutReceive.ReleaseMutex();
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                // Ownership is released only when the owner's own session closes.
                if (MainWindow.THIS.m_szConnectID.Equals(ID))
                    MainWindow.THIS.m_szConnectID = "";
                if (!MainWindow.THIS.m_bRemoteMode)
                    MainWindow.THIS.DispatcherWriteLog("server close");
                // For a camera source the device is closed when any session closes, owner or not.
                if (MainWindow.THIS.m_szSource.Contains("Camera"))
                    MainWindow.THIS.m_DeviceWrapper.m_pfnLibWFX_CloseDevice();
            }

            protected override void OnError(WebSocketSharp.ErrorEventArgs e)
            {
                // Connection errors are only logged; ownership and queued commands are left as
                // they are.
                MainWindow.THIS.DispatcherWriteLog("error " + e.Message);
            }
        }
        #endregion Private Methods
    }
}
