/*
 * Shows balloon messages through one shared tray icon, created lazily from an embedded icon
 * resource on the first message and reused afterwards. Hide makes the icon invisible, and Dispose
 * releases it.
 */
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;

namespace Misaro.Controls
{
	public class TrayNotifier
	{
		static NotifyIcon notifyIcon;

		public static void ShowMessage(string title, string msg)
		{
			if (notifyIcon == null)
			{
				notifyIcon = new NotifyIcon();
				notifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Misaro.Images.00_melvirix_em.ICO"));
			}
			notifyIcon.BalloonTipTitle = "EasyMISARO: " + title;
			notifyIcon.BalloonTipText = msg;
			notifyIcon.Text = "EasyMISARO Hinweise";
			notifyIcon.Visible = true;
			// The balloon is requested for 1000 ms; each call overwrites the previous title and
			// text.
			notifyIcon.ShowBalloonTip(1000);
		}

		public static void Hide()
		{
			if (notifyIcon != null)
			{
				notifyIcon.Visible = false;
			}
		}

		public static void Dispose()
		{
			if (notifyIcon != null)
			{
				notifyIcon.Dispose();
			}
		}
	}
}
