// Stand-in for the licence registration server that 004_LicenseRegister posts to
// (register_url / unregister_url in LiceneseRegisterSetting.ini). The real server is not
// available here, so this one always refuses: every request is answered with an error.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:8404/";

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly Thread m_Thread;

        public RefusingLicenseServer(string strPrefix)
        {
            m_Listener.Prefixes.Add(strPrefix);
            m_Listener.Start();
            m_Thread = new Thread(Serve) { IsBackground = true };
            m_Thread.Start();
        }

        private void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Console.WriteLine("{0} {1}: refused", context.Request.HttpMethod, context.Request.Url.AbsolutePath);
                byte[] arrBody = Encoding.UTF8.GetBytes("error: licence refused");
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(arrBody, 0, arrBody.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            m_Listener.Close();
        }

        public static void Main(string[] args)
        {
            string strPrefix = args.Length > 0 ? args[0] : DefaultPrefix;
            using (new RefusingLicenseServer(strPrefix))
            {
                Console.WriteLine("Licence server stand-in refusing every request on {0}", strPrefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
