/*
 * Registers or unregisters a per-application license, either silently from command-line arguments
 * or through this window's buttons. The constructor picks one of three modes from the arguments:
 * serial-number registration, license-file register or unregister, or interactive. The first two
 * call ClassManageControl and close the window; the third fills the MAC and UUID boxes and the
 * expiration label. Every mode calls Init on the shared ClassManageControl before using it, and
 * Window_Closing calls DeInit. The UI language comes from lang.ini beside the executable, falling
 * back to the system locale, and the register and unregister buttons first ping the registration
 * server's host.
 */
using ManageControl;
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Windows;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Controls;
using System.Threading;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Text;

namespace LicenseRegister
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by all handlers. The constructor calls Init before any other call on it, and
        /// Window_Closing releases it with DeInit.
        /// </summary>
        ClassManageControl m_ManageControl = new ClassManageControl();
        /// <summary>
        /// License file text, filled only by GetLicenseData, so it stays empty until a file is read
        /// from the path argument or through the Browse button.
        /// </summary>
        string m_strLicenseData = "";
        /// <summary>
        /// Application name passed to every license call; the first command-line argument replaces
        /// it when one is given.
        /// </summary>
        string m_strAPName = "SmartZone";
        string m_strLicPath = "";
        string m_strRegisterActive = "";
        /// <summary>
        /// Set only in license-file mode from the fourth argument; false means unregister.
        /// </summary>
        bool m_bRegister = false;
        bool m_bUSBRegister = false;
        string m_strSerialNumber = "";
        string m_strMAC = "";
        string m_strUUID = "";

        public MainWindow()
        {
            InitializeComponent();

            SetLanguageDictionary(GetLanguageCulture());

            // Index 0 is the executable path, so real arguments start at index 1. For example,
            // "App serial_number 1234" selects USB mode with serial 1234, "App license.lic y"
            // registers from license.lic, and "App license.lic n" unregisters.
            string[] strArgs = System.Environment.GetCommandLineArgs();

            if (strArgs.Length > 1)
            {
                m_strAPName = strArgs[1];

                if (strArgs.Length > 2)
                {
                    // CompareTo returns 0 only for equal strings, so the keyword must match
                    // exactly.
                    if (strArgs[2].CompareTo("serial_number") == 0)
                    {
                        m_bUSBRegister = true;
                        if (strArgs.Length > 3)
                        {
                            m_strSerialNumber = strArgs[3];
                        }
                    }
                    else
                    {
                        m_strLicPath = strArgs[2];
                        if (strArgs.Length > 3)
                        {
                            m_strRegisterActive = strArgs[3];
                        }
                    }

                }

            }
            else
            {
                System.Windows.Application.Current.MainWindow.Close();
            }

            // USB mode sends fixed 32-character MAC and UUID values instead of reading the
            // machine's, together with the serial number, and does not check the result.
            if (m_bUSBRegister)
            {
                m_ManageControl.Init();

                m_strMAC = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
                m_strUUID = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";

                m_ManageControl.RegisterUSBSerialNumber(m_strMAC, m_strUUID, m_strSerialNumber, m_strAPName);

                System.Windows.Application.Current.MainWindow.Close();
            }
            else if (m_strLicPath.CompareTo("") != 0)
            {
                // Any fourth argument other than "y" or "n", or none at all, leaves m_bRegister
                // false, so the license is unregistered.
                switch (m_strRegisterActive)
                {
                    case "y":
                        {
                            m_bRegister = true;
                            break;
                        }
                    case "n":
                        {
                            m_bRegister = false;
                            break;
                        }
                }

                m_ManageControl.Init();

                // The machine MAC and UUID are read only after Init.
                m_strMAC = m_ManageControl.GetMacAddress();
                m_strUUID = m_ManageControl.GetUUID();

                if (m_bRegister)
                {
                    // If the path does not exist, m_strLicenseData stays empty and that empty text
                    // is still passed to RegisterLicenseCode.
                    GetLicenseData(m_strLicPath);

                    m_ManageControl.RegisterLicenseCode(m_strMAC, m_strUUID, m_strLicenseData, m_strAPName);
                }
                else
                {
                    m_ManageControl.UnRegisterLicenseCode(m_strAPName);
                }

                System.Windows.Application.Current.MainWindow.Close();
            }
            else
            {
                // In interactive mode the window stays open and its buttons drive registration.
                m_ManageControl.Init();

                TextBox_MAC.Text = m_ManageControl.GetMacAddress();
                TextBox_UUID.Text = m_ManageControl.GetUUID();

                UpdateExpirationDate();
            }

        }

        /// <summary>
        /// Shows the stored expiration date for m_strAPName. An empty string from GetExpirationDate
        /// means there is no date, so the localized placeholder resource is shown instead. Called
        /// at startup and after each register or unregister attempt.
        /// </summary>
        private void UpdateExpirationDate()
        {
            string strdDate = "";

            strdDate = m_ManageControl.GetExpirationDate(m_strAPName);

            if (strdDate.CompareTo("") != 0)
            {
                Label_Expiration_Date_Data.Content = strdDate;

            }
            else
            {
                Label_Expiration_Date_Data.Content = this.FindResource("Label_EXPIRATION_DATE_DATA").ToString();

            }
        }

        private string GetLanguageCulture()
        {
            return GetKeyValueString(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\lang.ini", "Common", "uilang");

        }

        /// <summary>
        /// Skips blank lines and lines starting with ';' or '#'. Starts searching once a bracketed
        /// line matches Section, which is used as a regex anywhere in the line. It then takes the
        /// text between the first '=' and any next one on the first line whose trimmed left part
        /// matches Key. A missing file or a value outside the supported codes returns "auto". For
        /// example, "[Common]" followed by "uilang = ja" returns "ja", while "uilang = de" returns
        /// "auto".
        /// </summary>
        private static string GetKeyValueString(string fileName, string Section, string Key)
        {
            if (!File.Exists(fileName))
            {
                return "auto";
            }

            StringBuilder temp = new StringBuilder(255);

            bool foundSection = false;

            StreamReader sr = new StreamReader(fileName, System.Text.Encoding.UTF8);

            while (true)
            {
                string line = sr.ReadLine();

                if (line == null)
                {
                    break;
                }

                if (line == "")
                {
                    continue;
                }

                if (Regex.Match(line, "^(;|#).*$").Success)
                {
                    continue;
                }

                if (Regex.Match(line, @"^\[.*\]").Success)//判斷是否是Section行
                {
                    if (Regex.Match(line, Section).Success)//是否有我們要的Section
                    {
                        foundSection = true;
                    }
                }

                if (!foundSection)
                {
                    continue;
                }

                string[] strList = line.Split('=');

                if (Regex.Match(strList[0].Trim(), Key).Success)
                {
                    temp.Append(strList[1].Trim());
                    break;
                }
            }

            sr.Close();

            // Limits the result to the seven codes that have their own language-pack case in
            // SetLanguageDictionary.
            if (temp.ToString() != "en" && temp.ToString() != "es" && temp.ToString() != "ja" && temp.ToString() != "ko" && temp.ToString() != "zh-CN" && temp.ToString() != "zh-TW" && temp.ToString() != "fr")
            {
                return "auto";
            }

            return temp.ToString();

        }

        /// <summary>
        /// "auto" is resolved from the system default LCID, which also becomes the thread's culture
        /// and UI culture. Other culture names are cut to the part before '-', except zh-TW and
        /// zh-CN, which keep their region. For example, "ja-JP" becomes "ja" and loads
        /// StringResource.ja.xaml, while "de-DE" becomes "de" and falls to the default
        /// StringResource.xaml.
        /// </summary>
        private void SetLanguageDictionary(string strLang)
        {
            System.Windows.ResourceDictionary dict = new System.Windows.ResourceDictionary();

            if (strLang.CompareTo("auto") == 0)
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(GetSystemDefaultLCID());
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

                strLang = Thread.CurrentThread.CurrentCulture.ToString();

                if (strLang.CompareTo("zh-TW") != 0 && strLang.CompareTo("zh-CN") != 0)
                {
                    int pos = strLang.IndexOf("-");

                    strLang = strLang.Substring(0, pos);
                }
            }

            switch (strLang)
            {
                case "en":
                    {
                        dict.Source = new Uri("..\\LanguagePack\\StringResource.en.xaml", UriKind.Relative);
                        break;
                    }
                case "zh-TW":
                    {
                        dict.Source = new Uri("..\\LanguagePack\\StringResource.zh-TW.xaml", UriKind.Relative);
                        break;
                    }

                case "zh-CN":
                    {
                        dict.Source = new Uri("..\\LanguagePack\\StringResource.zh-CN.xaml", UriKind.Relative);
                        break;
                    }
                case "ko":
                    {
                        dict.Source = new Uri("..\\LanguagePack\\StringResource.ko.xaml", UriKind.Relative);
                        break;
                    }
                case "es":
                    {
                        dict.Source = new Uri("..\\LanguagePack\\StringResource.es.xaml", UriKind.Relative);
                        break;
                    }
                case "ja":
                    {
                        dict.Source = new Uri("..\\LanguagePack\\StringResource.ja.xaml", UriKind.Relative);
                        break;
                    }
                case "fr":
                    {
                        dict.Source = new Uri("..\\LanguagePack\\StringResource.fr.xaml", UriKind.Relative);
                        break;
                    }
                default:
                    dict.Source = new Uri("..\\LanguagePack\\StringResource.xaml", UriKind.Relative);
                    break;
            }

            // Merging into this window's Resources lets the later FindResource calls resolve the
            // localized message strings.
            this.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Windows API that returns the system default locale identifier, which is passed to
        /// CultureInfo.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetSystemDefaultLCID")]

        private static extern int GetSystemDefaultLCID();

        /// <summary>
        /// Returns true only when an ICMP echo succeeds within 2000 ms. The target is the host of
        /// the register_url setting in LiceneseRegisterSetting.ini in the current working
        /// directory. Any exception, such as a malformed URL or a failed name lookup, is caught and
        /// yields false. Reply details are only written to the console.
        /// </summary>
        private bool IsConncetServerAvailable()
        {
            bool bSucceeded = false;

            try
            {
                Ping pingSender = new Ping();

                PingOptions options = new PingOptions();

                // Use the default Ttl value which is 128,
                // but change the fragmentation behavior.
                options.DontFragment = true;

                // Create a buffer of 32 bytes of data to be transmitted.
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 2000;

                // The server pinged is the one the settings file names for registration.
                string strServer = new Uri(new IniFile.ClassIniFile(System.Environment.CurrentDirectory + "\\LiceneseRegisterSetting.ini").GetString("Server", "register_url", "http://203.0.113.10/BelmezaAPP/register.php")).Host;
                // Sends the 32-byte ASCII payload with DontFragment set.
                PingReply reply = pingSender.Send(strServer, timeout, buffer, options);
                if (reply.Status == IPStatus.Success)
                {
                    Console.WriteLine("Address: {0}", reply.Address.ToString());
                    Console.WriteLine("RoundTrip time: {0}", reply.RoundtripTime);
                    Console.WriteLine("Time to live: {0}", reply.Options.Ttl);
                    Console.WriteLine("Don't fragment: {0}", reply.Options.DontFragment);
                    Console.WriteLine("Buffer size: {0}", reply.Buffer.Length);
                    bSucceeded = true;
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: {0}", ex.ToString());

            }

            return bSucceeded;
        }

        /// <summary>
        /// Registers using the MAC and UUID currently in the text boxes and the license text last
        /// loaded by Browse. It shows a message for each of the three statuses and then refreshes
        /// the expiration label. Nothing is sent if the ping fails.
        /// </summary>
        private void Button_Register_Click(object sender, RoutedEventArgs e)
        {
            if (IsConncetServerAvailable())
            {
                ENUM_REG_STATUS enumStatus = ENUM_REG_STATUS.REG_STATUS_FAIL;

                enumStatus = m_ManageControl.RegisterLicenseCode(TextBox_MAC.Text, TextBox_UUID.Text, m_strLicenseData, m_strAPName);

                switch (enumStatus)
                {
                    case ENUM_REG_STATUS.REG_STATUS_SUCCESS:
                        {
                            MessageBox.Show(this, this.FindResource("IDS_TITTLE_ERROR_REGISTER_SUCCESS").ToString());
                            break;
                        }
                    case ENUM_REG_STATUS.REG_STATUS_LICENSE_WRITE_FAIL:
                        {
                            MessageBox.Show(this, this.FindResource("IDS_TITTLE_ERROR_REGISTER_WRITE_FAIL").ToString());
                            break;
                        }
                    case ENUM_REG_STATUS.REG_STATUS_FAIL:
                        {
                            MessageBox.Show(this, this.FindResource("IDS_TITTLE_ERROR_REGISTER_FAIL").ToString());
                            break;
                        }
                }


                UpdateExpirationDate();
            }
            else
            {
                MessageBox.Show(this, this.FindResource("IDS_TITTLE_ERROR_NETWORK_FAIL").ToString());
            }

        }

        /// <summary>
        /// Unregisters m_strAPName after the same ping check; the boolean result picks the success
        /// or failure message.
        /// </summary>
        private void Button_UnRegister_Click(object sender, RoutedEventArgs e)
        {
            if (IsConncetServerAvailable())
            {
                if (m_ManageControl.UnRegisterLicenseCode(m_strAPName))
                {
                    MessageBox.Show(this, this.FindResource("IDS_TITTLE_ERROR_UNREGISTER_SUCCESS").ToString());
                }
                else
                {
                    MessageBox.Show(this, this.FindResource("IDS_TITTLE_ERROR_UNREGISTER_FAIL").ToString());
                }

                UpdateExpirationDate();
            }
            else
            {
                MessageBox.Show(this, this.FindResource("IDS_TITTLE_ERROR_NETWORK_FAIL").ToString());
            }

        }

        /// <summary>
        /// Offers only *.lic files. Choosing one loads its text into m_strLicenseData before the
        /// path is shown, so Register uses that content and not the text box.
        /// </summary>
        private void Button_Browser_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openDlg = new OpenFileDialog();

            openDlg.Filter = "license file (*.lic)|*.lic";
            openDlg.Title = "license file Browser";

            if (openDlg.ShowDialog().Equals(true))
            {
                GetLicenseData(openDlg.FileName);

                TextBox_LicenseCode.Text = openDlg.FileName;
            }
        }

        /// <summary>
        /// Leaves the previous license text unchanged when the file does not exist.
        /// </summary>
        private void GetLicenseData(string strLicencsePath)
        {
            if (File.Exists(strLicencsePath))
            {
                m_strLicenseData = File.ReadAllText(strLicencsePath);
            }
        }

        /// <summary>
        /// Pairs with the Init call made in the constructor.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            m_ManageControl.DeInit();
        }
    }
}
