// Stand-in for the Windows host's toast API (WinRT Windows.UI.Notifications and
// Windows.Data.Xml.Dom), which exists only on Windows; only the members the kiosk's toast notifier
// calls. There is no Action Center here: a shown toast's text lines are written to the trace
// listeners (System.Diagnostics.Trace) under the notifier's application id.
using System;
using System.Diagnostics;
using System.Linq;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal System.Xml.XmlDocument Document { get; } = new System.Xml.XmlDocument();

        /// <summary>Throws on XML that is not well formed, as the WinRT parser does.</summary>
        public void LoadXml(string xml)
        {
            Document.LoadXml(xml);
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }
    }

    public sealed class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId)
        {
            _applicationId = applicationId;
        }

        /// <summary>A payload whose root is not &lt;toast&gt; is refused, as on Windows.</summary>
        public void Show(ToastNotification notification)
        {
            var root = notification.Content.Document.DocumentElement;
            if (root == null || root.Name != "toast")
            {
                throw new ArgumentException("The toast payload has no <toast> root element.", nameof(notification));
            }
            var lines = root.SelectNodes("//text").Cast<System.Xml.XmlNode>().Select(n => n.InnerText);
            Trace.WriteLine(string.Join(" | ", lines), "Toast " + _applicationId);
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            if (string.IsNullOrEmpty(applicationId))
            {
                throw new ArgumentException("An application id is required.", nameof(applicationId));
            }
            return new ToastNotifier(applicationId);
        }
    }
}
