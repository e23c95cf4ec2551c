// Stand-in for Hardcodet.NotifyIcon.Wpf's TaskbarIcon and BalloonIcon, a package that the NuGet registry
// here does not serve. Only the members that App and UpdateService use are here; it shows a real
// notification-area icon and balloon through WinForms' System.Windows.Forms.NotifyIcon.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    public class TaskbarIcon : IDisposable
    {
        private readonly NotifyIcon _notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Visible = true };

        public string ToolTipText
        {
            get => _notifyIcon.Text;
            set => _notifyIcon.Text = value;
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
            _notifyIcon.ShowBalloonTip(5000, title, message, (ToolTipIcon)symbol);

        public void Dispose() => _notifyIcon.Dispose();
    }
}
