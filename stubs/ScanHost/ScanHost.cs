// ScanHost: a plain stand-in for the scan server that AutoOptimizer talks to, which can't be had. It
// listens on 127.0.0.1 and serves what its data folder holds: the cloud layouts (cloud/<code>.xml),
// the general info, the filter catalogue, and a history of past alerts that its OddsMaker backtests.
// Status reports are written to log.txt there.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace ScanHost
{
	public class Server
	{
		private readonly string _dataDirectory;
		private readonly HttpListener _listener = new HttpListener();

		public Server(int port, string dataDirectory)
		{
			_dataDirectory = dataDirectory;
			_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		/// <summary>Usage: ScanHost.exe [port, 8480] [data folder, the one beside the exe]</summary>
		public static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 8480;
			var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
			new Server(port, data).Start();
			Console.WriteLine("ScanHost listening on http://127.0.0.1:" + port + "/ with data in " + data);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			_listener.Start();
			new Thread(() =>
			{
				while (_listener.IsListening)
					Answer(_listener.GetContext());
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			_listener.Close();
		}

		private void Answer(HttpListenerContext context)
		{
			string answer;
			try
			{
				answer = Handle(context.Request);
				context.Response.StatusCode = answer == null ? 400 : 200;
			}
			catch (Exception ex)
			{
				answer = ex.ToString();
				context.Response.StatusCode = 500;
			}

			var bytes = Encoding.UTF8.GetBytes(answer ?? "unknown command");
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private string Handle(HttpListenerRequest request)
		{
			if (request.Url.AbsolutePath == "/report_om_status")
			{
				File.AppendAllText(Data("log.txt"), DateTime.Now.ToString("s") + "\t" + request.Url.Query + "\n");
				return "OK";
			}

			NameValueCollection form;
			using (var reader = new StreamReader(request.InputStream))
				form = HttpUtility.ParseQueryString(reader.ReadToEnd());
			switch (form["command"])
			{
				case "ping":
					return "<API />";
				case "general_info":
					return File.ReadAllText(Data("general_info.xml"));
				case "filters":
					return File.ReadAllText(Data("filters.xml"));
				case "cloud_import":
					return CloudImport(form["code"]);
				case "save_to_cloud":
					return SaveToCloud(form);
				case "oddsmaker":
					return OddsMaker(form);
				default:
					return null;
			}
		}

		private string Data(string name)
		{
			return Path.Combine(_dataDirectory, name);
		}

		/// <summary>The layout stored under the code as the LAYOUT element's text; empty for an unknown code.</summary>
		private string CloudImport(string code)
		{
			var path = Data(Path.Combine("cloud", code + ".xml"));
			var document = new XmlDocument();
			var layout = (XmlElement)document.AppendChild(document.CreateElement("API"))
				.AppendChild(document.CreateElement("LAYOUT"));
			layout.SetAttribute("CLEAR_PREVIOUS", "False");
			if (Regex.IsMatch(code ?? "", "^[A-Za-z0-9]{32}$") && File.Exists(path))
				layout.InnerText = File.ReadAllText(path);
			return document.OuterXml;
		}

		/// <summary>Stores the layout under a new 32-character code, and its description in cloud/index.txt.</summary>
		private string SaveToCloud(NameValueCollection form)
		{
			var code = Guid.NewGuid().ToString("N");
			Directory.CreateDirectory(Data("cloud"));
			File.WriteAllText(Data(Path.Combine("cloud", code + ".xml")), form["layout"]);
			File.AppendAllText(Data(Path.Combine("cloud", "index.txt")),
				string.Join("\t", code, form["icon"], form["window_count"], form["clear_previous_layout"],
					form["short_description"], form["long_description"]) + "\n");
			return "<API CODE=\"" + code + "\" />";
		}

		/// <summary>
		/// Backtests the entry condition on history.csv (Time, Symbol, Entry, Exit, then a column a
		/// filter): on the newest DaysOfTest dates after skipping SkipDays, the rows whose time of day
		/// lies in EntryTimeStart..EntryTimeEnd and whose filter values pass the condition's Min… and
		/// Max…. It answers a PROGRESS element a day, the SUMMARY and the trades as CSV, in history
		/// order, with the values of the condition's show columns.
		/// </summary>
		private string OddsMaker(NameValueCollection form)
		{
			var lines = File.ReadAllLines(Data("history.csv")).Where(line => line.Trim() != "").ToList();
			var header = lines[0].Split(',').ToList();
			var rows = lines.Skip(1).Select(line => line.Split(',')).ToList();
			var condition = HttpUtility.ParseQueryString(form["EntryCondition"] ?? "");
			var columns = condition.AllKeys.Where(key => key != null && Regex.IsMatch(key, @"^show\d+$"))
				.OrderBy(key => int.Parse(key.Substring(4))).Select(key => condition[key])
				.Where(header.Contains).ToList();
			var dates = rows.Select(row => Time(row).Date).Distinct().OrderByDescending(date => date)
				.Skip(Number(form["SkipDays"])).Take(Number(form["DaysOfTest"])).OrderBy(date => date).ToList();
			var up = form["SuccessDirectionUp"] == "True";
			var percent = form["SuccessTypePercent"] == "True";
			var entryStart = Number(form["EntryTimeStart"]);
			var entryEnd = Number(form["EntryTimeEnd"]);

			var csv = new StringBuilder("Symbol,Entry Time,Entry Price,Exit Price,Profit" +
			                            string.Concat(columns.Select(column => "," + column)) + "\n");
			double won = 0, lost = 0;
			int trades = 0, winners = 0;
			foreach (var row in rows)
			{
				var time = Time(row);
				var minute = time.Hour * 60 + time.Minute;
				if (!dates.Contains(time.Date) || minute < entryStart || minute > entryEnd ||
				    !Passes(condition, header, row))
					continue;
				double entry = Value(row[2]), exit = Value(row[3]);
				var profit = up ? exit - entry : entry - exit;
				if (percent)
					profit = profit / entry * 100;
				trades++;
				if (profit > 0)
				{
					winners++;
					won += profit;
				}
				else
					lost -= profit;

				csv.Append(string.Join(",", row[1], row[0], row[2], row[3], profit.ToString("0.##", CultureInfo.InvariantCulture)) +
				           string.Concat(columns.Select(column => "," + row[header.IndexOf(column)])) + "\n");
			}

			var document = new XmlDocument();
			var api = document.AppendChild(document.CreateElement("API"));
			for (var day = 1; day <= dates.Count; day++)
				Add(api, "PROGRESS").SetAttribute("PERCENT_COMPLETE", (100.0 * day / dates.Count).ToString(CultureInfo.InvariantCulture));
			var summary = Add(api, "SUMMARY");
			summary.SetAttribute("TRADES", trades.ToString());
			summary.SetAttribute("WIN_RATE", (trades == 0 ? 0 : 100.0 * winners / trades).ToString("0.##", CultureInfo.InvariantCulture));
			summary.SetAttribute("PROFIT_FACTOR", (lost == 0 ? 0 : won / lost).ToString("0.##", CultureInfo.InvariantCulture));
			Add(api, "CSV").InnerText = csv.ToString();
			return document.OuterXml;
		}

		private static bool Passes(NameValueCollection condition, List<string> header, string[] row)
		{
			foreach (var key in condition.AllKeys.Where(key => key != null && (key.StartsWith("Min") || key.StartsWith("Max"))))
			{
				var column = header.IndexOf(key.Substring(3));
				if (column < 0)
					continue;
				var value = Value(row[column]);
				var limit = Value(condition[key]);
				if (key.StartsWith("Min") ? value < limit : value > limit)
					return false;
			}

			return true;
		}

		private static XmlElement Add(XmlNode parent, string name)
		{
			return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
		}

		private static DateTime Time(string[] row)
		{
			return DateTime.Parse(row[0], CultureInfo.InvariantCulture);
		}

		private static double Value(string text)
		{
			return double.Parse(text, CultureInfo.InvariantCulture);
		}

		private static int Number(string text)
		{
			int result;
			return int.TryParse(text, out result) ? result : 0;
		}
	}
}
