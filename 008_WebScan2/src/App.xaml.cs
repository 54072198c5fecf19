/*
 * Starts the WPF application by deciding whether this instance may keep running and, if so, making
 * sure a companion monitor process is running. OnStartup first checks the command line for /q,
 * which force-kills the monitor and every process with this program's executable name and then
 * ends this instance. Otherwise, a top-level window titled WebScan2 means another instance exists,
 * and this one exits with a warning. When no such window is found and no window of class
 * MonitorDlg exists, OpenMonitor launches the monitor from this assembly's folder.
 * Application_Startup separately picks a string resource dictionary from an ini setting and merges
 * it into the application resources.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Globalization;

namespace WebScan2
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        // 使用 Windows API 找到視窗的句柄
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Win32 ini reader: it copies the value of Key under Section into RetVal, writing at most
        /// Size characters, and falls back to Default when the key or the file is missing.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only the /q branch clears this flag, and clearing it forces the shutdown branch
            // below even when no other window exists.
            bool openWebScan2 = true;
            foreach (var arg in e.Args)
            {
                // Only the first /q is acted on, because the loop breaks after handling it; every
                // other argument is ignored.
                if(arg.Equals("/q", StringComparison.OrdinalIgnoreCase))
                {
                    // 啟動結束Monitor程序
                    var startInfotask = new ProcessStartInfo
                    {
                        FileName = "taskkill",
                        Arguments = string.Format("/f /im {0}", "WebfxMonitor.exe"),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    };
                    var processtask = new Process
                    {
                        StartInfo = startInfotask
                    };
                    // Each taskkill is awaited, so the monitor is gone before the second kill
                    // starts; output is redirected but never read.
                    processtask.Start();
                    // 等待 taskkill.exe 完成
                    processtask.WaitForExit();

                    // 啟動結束WebScan2程序
                    var startInfotask1 = new ProcessStartInfo
                    {
                        FileName = "taskkill",
                        Arguments = string.Format("/f /im {0}", "WebScan2.exe"),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    };
                    var processtask1 = new Process
                    {
                        StartInfo = startInfotask1
                    };
                    processtask1.Start();
                    // 等待 taskkill.exe 完成
                    processtask1.WaitForExit();
                    openWebScan2 = false;
                    break;
                }
            }
            // 檢查是否已存在 WebScan2
            if (FindWindowByTitle("WebScan2") || !openWebScan2)
            {
                MessageBox.Show("WebFXScan2 is already running, and duplicate program will be closed. Please note that only one WebFXScan2(x86 or x64) can be executed at the same time." , "Warning");
                Application.Current.Shutdown();
                // Environment.Exit ends the process at once, so nothing after the Shutdown request
                // runs in this method.
                Environment.Exit(0);
            }
            else
            {
                // 取得監控視窗
                if (!FindWindowByClass("MonitorDlg"))
                    OpenMonitor();
            }
        }

        /// <summary>
        ///  是否已啟動過相同的類別名稱。
        /// </summary>

        private bool FindWindowByClass(string classname)
        {
            try
            {
                // Passing null as the title matches any window with this class, and a zero handle
                // means no top-level window matched.
                var handler = FindWindow(classname, null);
                if (handler != IntPtr.Zero)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Matches the exact title with any class, and returns false both when no window matches
        /// and when the call throws.
        /// </summary>
        private bool FindWindowByTitle(string windowTitle)
        {
            try
            {
                IntPtr handler = FindWindow(null, windowTitle);
                if (handler != IntPtr.Zero)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        private void OpenMonitor()
        {
            // 啟動另一個應用程式
            string exePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "WebfxMonitor.exe");
            // The monitor receives these two values as space-separated arguments: "WebScan2
            // WebScan2.exe".
            string arg1 = "WebScan2";
            string arg2 = "WebScan2.exe";
            // A missing file or a failed launch is only written to the console, and startup
            // continues without the monitor.
            if (File.Exists(exePath))
            {
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(exePath);
                    startInfo.Arguments = string.Format("{0} {1}", arg1, arg2);
                    Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("can not open {0}: {1}", exePath, ex.Message));
                }
            }
            else
            {
                Console.WriteLine(string.Format("{0} not exist.", exePath));
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // 取得 LibWebFxScan.ini 檔案
            StringBuilder sb = new StringBuilder(255);
            // This value is kept if the ini read throws before assigning, which gives the resource
            // name StringDictionary.Default.xaml.
            string tempLang = "Default";

            string strDirecto = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); //取得目前目錄
            string strIniFilePath = strDirecto + @"\LibWebFxScan.ini";
            try
            {

                // A missing key yields "0", so the name becomes StringDictionary.0.xaml; the size
                // 255 matches the builder's capacity.
                GetPrivateProfileString("WebSetting", "uilang", "0", sb, 255, strIniFilePath);
                tempLang = sb.ToString();
                // With "auto", the current UI culture name is used, so zh-TW gives
                // StringDictionary.zh-TW.xaml; "en" becomes empty, giving StringDictionary..xaml,
                // and every other value passes through unchanged.
                if (tempLang == "auto") tempLang = CultureInfo.CurrentUICulture.Name;
                switch (tempLang)
                {
                    case "en":
                        tempLang = "";
                        break;
                    case "zh-CN":
                        tempLang = "zh-CN";
                        break;
                    default:
                        break;
                }
            }
            catch
            {

            }

            string resourceFile = string.Empty;
            object resouceScr = null;

            try
            {
                resourceFile = string.Format("StringDictionary.{0}.xaml", tempLang);
                resouceScr = LoadComponent(new Uri(resourceFile, UriKind.Relative)) as ResourceDictionary;
            }
            catch (System.Exception)
            {
                // If loading the language-specific file throws, the unsuffixed
                // StringDictionary.xaml is loaded instead, and resourceFile is updated so the
                // removal below compares against that name.
                resourceFile = string.Format("StringDictionary.xaml");
                resouceScr = LoadComponent(new Uri(resourceFile, UriKind.Relative)) as ResourceDictionary;
            }

            //remove the old languageResourceDictionary.  
            ResourceDictionary s = this.Resources.MergedDictionaries.Where(item => item.Source.OriginalString.Equals(resourceFile, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
            // An already merged dictionary with the same source is removed before adding, so
            // loading the same language again does not stack a duplicate.
            if (s != null) this.Resources.MergedDictionaries.Remove(s);

            //load the new language.
            Resources.MergedDictionaries.Add(resouceScr as ResourceDictionary);
        }
    }
}
