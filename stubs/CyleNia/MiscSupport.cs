// Stand-in for the maker's CyleNia library (not served by any registry): the small helpers that
// AutoOptimizer calls, rebuilt from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CyleNia.MiscSupport
{
	public static class ControlExtensions
	{
		public static void InvokeIfRequired(this Control control, Action action)
		{
			if (control.InvokeRequired)
				control.Invoke(action);
			else
				action();
		}
	}

	public static class FileNameMethod
	{
		/// <summary>
		/// A file name that Windows and Linux both take: each character they don't allow, and the
		/// escape character % itself, becomes %XX, so different names stay different.
		/// </summary>
		public static string QuoteFileName(string name)
		{
			var result = new StringBuilder();
			foreach (var c in name)
			{
				if (c < ' ' || "\\/:*?\"<>|%".IndexOf(c) >= 0)
					result.Append('%').Append(((int)c).ToString("X2"));
				else
					result.Append(c);
			}

			return result.ToString();
		}
	}

	public static class ServerFormats
	{
		public static string ToTimeT(DateTime time)
		{
			return new DateTimeOffset(time).ToUnixTimeSeconds().ToString();
		}

		public static string ToTimeT(DateTime? time)
		{
			return time.HasValue ? ToTimeT(time.Value) : "";
		}
	}

	public static class Utils
	{
		/// <summary>
		/// The weekdays that are not holidays after the earlier date up to and including the later
		/// one, in either order.
		/// </summary>
		public static int BusinessDaysUntil(DateTime from, DateTime to, IEnumerable<DateTime> holidays)
		{
			var first = (from < to ? from : to).Date;
			var last = (from < to ? to : from).Date;
			var count = 0;
			for (var day = first.AddDays(1); day <= last; day = day.AddDays(1))
			{
				if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday &&
				    (holidays == null || !holidays.Any(holiday => holiday.Date == day)))
					count++;
			}

			return count;
		}
	}
}
