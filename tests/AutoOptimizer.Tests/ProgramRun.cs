using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Xunit;

namespace AutoOptimizer.Tests
{
	/// <summary>
	/// Runs the built AutoOptimizer.exe as a user does: its own config file beside the exe, a
	/// temporary OUTPUT_DIRECTORY, and a ScanHost on a free loopback port serving a copy of its data.
	/// </summary>
	public sealed class ProgramRun : IDisposable
	{
		public const string SeededCode = "BaseStrategiesSeededLayout000001";
		private static readonly string ExeDirectory = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string Output = Path.Combine(Path.GetTempPath(), "autooptimizer-" + Guid.NewGuid().ToString("N"));
		public readonly string ScanHostData;
		private readonly string _configFile = "test-" + Guid.NewGuid().ToString("N") + ".xml";
		private readonly ScanHost.Server _scanHost;
		private readonly string _scanHostUrl;

		/// <param name="statusServiceDown">REPORT_STATUS_URL points at a loopback port where nothing listens.</param>
		public ProgramRun(bool statusServiceDown = false)
		{
			ScanHostData = Path.Combine(Output, "scanhost");
			foreach (var file in Directory.GetFiles(Path.Combine(ExeDirectory, "data"), "*", SearchOption.AllDirectories))
			{
				var copy = ScanHostData + file.Substring(Path.Combine(ExeDirectory, "data").Length);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}

			var port = FreePort();
			_scanHostUrl = "http://127.0.0.1:" + port + "/";
			var reportStatusUrl = (statusServiceDown ? "http://127.0.0.1:" + FreePort() + "/" : _scanHostUrl) + "report_om_status";
			_scanHost = new ScanHost.Server(port, ScanHostData);
			_scanHost.Start();
			File.WriteAllText(Path.Combine(ExeDirectory, _configFile),
				"<CONFIG><APP_NAME VALUE=\"AutoOptimizer\" /><USERNAME VALUE=\"user\" /><PASSWORD VALUE=\"password\" />" +
				"<SERVER HOST=\"127.0.0.1\" PORT=\"" + port + "\" /><OUTPUT_DIRECTORY VALUE=\"" + Output + "\" />" +
				"<REPORT_STATUS_URL VALUE=\"" + reportStatusUrl + "\" />" +
				"<PRE_OPTIMIZED_STRATEGIES_FILE VALUE=\"" + Path.Combine(Output, "pre.csv") + "\" />" +
				"<BASE_STRATEGIES_CLOUD_LINK_FILE VALUE=\"" + Path.Combine(Output, "link.txt") + "\" /></CONFIG>");
			Write("link.txt", SeededCode);
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>The day that lies this many business days before the program's latest trading date now.</summary>
		public static DateTime TradingDaysAgo(int days)
		{
			var form = FormatterServices.GetUninitializedObject(typeof(MainForm));
			var date = ((DateTime)typeof(MainForm).GetMethod("GetLatestTradingDate", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form, new object[] { DateTime.Now })).Date;
			while (days > 0)
			{
				date = date.AddDays(-1);
				if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
					days--;
			}

			return date;
		}

		public string Log
		{
			get { return string.Concat(Directory.GetFiles(Output, "log.*.txt").Select(File.ReadAllText)); }
		}

		public void Write(string name, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Output, name)));
			File.WriteAllText(Path.Combine(Output, name), text);
		}

		public string Read(string name)
		{
			return File.ReadAllText(Path.Combine(Output, name));
		}

		/// <summary>The one file of OUTPUT_DIRECTORY (or a folder in it) that the pattern matches.</summary>
		public string ReadOnly(string pattern, string folder = "")
		{
			return File.ReadAllText(Directory.GetFiles(Path.Combine(Output, folder), pattern).Single());
		}

		/// <summary>What ScanHost's cloud_import answers for the code.</summary>
		public string CloudImport(string code)
		{
			using (var client = new WebClient())
				return client.UploadString(_scanHostUrl, "command=cloud_import&code=" + code);
		}

		/// <summary>Runs the program with these arguments (a date third, as the program reads it) until it exits by itself.</summary>
		public void RunToExit(params string[] args)
		{
			using (var process = Start(args))
			{
				var exited = process.WaitForExit(120000);
				if (!exited)
					process.Kill();
				Assert.True(exited, "The program didn't exit by itself. Its log:\n" + Log);
			}
		}

		/// <summary>Runs the program until its log holds the text, checks it is still running, and ends it.</summary>
		public void RunUntilLogged(string text, params string[] args)
		{
			using (var process = Start(args))
			{
				var deadline = DateTime.Now.AddSeconds(120);
				while (!Log.Contains(text) && !process.HasExited && DateTime.Now < deadline)
					Thread.Sleep(200);
				Thread.Sleep(500);
				var running = !process.HasExited;
				if (running)
					process.Kill();
				Assert.Contains(text, Log);
				Assert.True(running, "The program ended by itself.");
			}
		}

		private Process Start(string[] args)
		{
			var info = new ProcessStartInfo("mono",
				"\"" + Path.Combine(ExeDirectory, "AutoOptimizer.exe") + "\" " +
				string.Join(" ", args.Select(arg => "\"" + arg + "\"")) + " --config_file " + _configFile);
			info.UseShellExecute = false;
			info.WorkingDirectory = Output;
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(info);
		}

		public void Dispose()
		{
			_scanHost.Stop();
			File.Delete(Path.Combine(ExeDirectory, _configFile));
			Directory.Delete(Output, true);
		}
	}
}
