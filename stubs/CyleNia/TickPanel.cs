// Stand-in for the maker's CyleNia library (not served by any registry): the connection light,
// rebuilt from AutoOptimizer's designer file. It pings the scan server and paints the round trip.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CyleNia.ServerConnection;

namespace CyleNia.TIProGUI
{
	public class TickPanel : Control
	{
		private readonly Timer _timer = new Timer { Interval = 1000 };
		private ConnectionMaster _connectionMaster;
		private string _pingString = "No connection";

		public TickPanel()
		{
			DoubleBuffered = true;
			ForeColor = Color.White;
			_timer.Tick += (sender, e) => Ping();
		}

		public Color BottomColor { get; set; }
		public Color? CustomPingStringColor { get; set; }
		public bool UseGradient { get; set; }

		public void InitializeConnection(ConnectionMaster connectionMaster)
		{
			_connectionMaster = connectionMaster;
			Ping();
		}

		/// <summary>One ping at a time: the next one is timed from this one's answer.</summary>
		private void Ping()
		{
			_timer.Stop();
			var roundTrip = Stopwatch.StartNew();
			_connectionMaster.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ping"),
				(body, clientId) =>
				{
					_pingString = body == null ? "No connection" : "Ping: " + roundTrip.ElapsedMilliseconds + " ms";
					Invalidate();
					_timer.Start();
				}, false, null, null);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (UseGradient && Height > 0)
				using (var brush = new LinearGradientBrush(ClientRectangle, BackColor, BottomColor, 90f))
					e.Graphics.FillRectangle(brush, ClientRectangle);
			else
				e.Graphics.Clear(BackColor);
			TextRenderer.DrawText(e.Graphics, _pingString, Font, ClientRectangle, CustomPingStringColor ?? ForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_timer.Dispose();
			base.Dispose(disposing);
		}
	}
}
