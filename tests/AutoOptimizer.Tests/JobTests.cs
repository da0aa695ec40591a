/*
 * Runs AutoOptimizer.exe end to end, once per command-line job, against a local ScanHost through
 * ProgramRun, then checks the log, the files written to the output folder and what ScanHost saved.
 * Each test owns a fresh ProgramRun, so no files or server state pass between tests. Rows and
 * Column read the program's CSV output, while Layout and SeedPreOptimized read and prepare cloud
 * layouts on the ScanHost side. Jobs that stop on their own use RunToExit. Jobs that keep running
 * after their work use RunUntilLogged.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace AutoOptimizer.Tests
{
	/// <summary>Each job of AutoOptimizer, run as a user runs it against a ScanHost.</summary>
	public class JobTests
	{
		/// <summary>
		/// Optimizer output with a header and three strategies. Fade_ High RV Short has an OOSWR of
		/// 50, well under the 59.1 that passes in RuleTests, so the upload test expects it to be
		/// excluded.
		/// </summary>
		private const string Optimized =
			"Base,Collab,OptimalFound,Source,ISWR,ISPF,OOSWR,OOSPF,TotalTradeCount,MaxTradesPerDay,SystemScore\n" +
			"Gap Up Long,form=1&MinGap=3&MinPrice=5&WN=Gap%20Opt,1,opt,60,2,65,2.5,200,5,12\n" +
			"Fade_ High RV Short,form=1&MinRV=4&WN=Fade%20Opt,1,opt,60,2,50,2.5,200,5,12\n" +
			"Low Float Long,form=1&MaxFloat=100&MinRV=1.5&show0=Float&WN=Float%20Opt,1,opt,70,2,70,2.2,150,3,11\n";

		private const string PreOptimizedCode = "PreOptimizedAlertLayout000000001";

		/// <summary>
		/// Splits only on '\n' and drops the header, so a file with just a header or no text gives
		/// an empty array; any '\r' stays on the row's last value.
		/// </summary>
		private static string[] Rows(string csv)
		{
			return csv.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
		}

		/// <summary>
		/// Splits on every comma, so a value must not hold one. A column missing from the header
		/// makes IndexOf return -1, and indexing the row then throws.
		/// </summary>
		private static string Column(string csv, string row, string column)
		{
			var header = csv.Substring(0, csv.IndexOf('\n')).Split(',');
			return row.Split(',')[Array.IndexOf(header, column)];
		}

		/// <summary>
		/// The cloud_import answer is XML whose LAYOUT element holds another layout as escaped
		/// text, so the text is parsed a second time.
		/// </summary>
		private static XmlDocument Layout(ProgramRun run, string code)
		{
			var answer = new XmlDocument();
			answer.LoadXml(run.CloudImport(code));
			var layout = new XmlDocument();
			layout.LoadXml(answer.SelectSingleNode("//LAYOUT").InnerText);
			return layout;
		}

		private static void SeedPreOptimized(ProgramRun run, string rows)
		{
			// Puts a layout under ScanHost's cloud folder, named by the code. Its one long alert
			// tests one day with entries from 9:30 to 16:00. The ampersands are XML-escaped
			// because they sit in an attribute.
			run.Write(Path.Combine("scanhost", "cloud", PreOptimizedCode + ".xml"),
				"<LAYOUT><WINDOW FORM_TYPE=\"ALERT_WINDOW\" CONFIG=\"form=1&amp;MinRV=1.5&amp;WN=Pre\" Long=\"True\" " +
				"DaysOfTest=\"1\" EntryHoursStart=\"9\" EntryMinutesStart=\"30\" EntryHoursEnd=\"16\" /></LAYOUT>");
			// The config file that ProgramRun writes points PRE_OPTIMIZED_STRATEGIES_FILE at
			// pre.csv, so the rows given here are the alerts the pre-optimized jobs read.
			run.Write("pre.csv", "Base,Collab,Cloud\n" + rows);
		}

		[Fact]
		public void StartWritesTheLogAndTheCloudLinkFiles()
		{
			using (var run = new ProgramRun())
			{
				run.RunToExit("--pre_optimized");
				Assert.Contains("Running with sorting ENABLED", run.Log);
				Assert.Contains("Running with match_all DISABLED", run.Log);
				Assert.Contains("Using trading date: ", run.Log);
				// Both link files hold the code ProgramRun wrote to link.txt. The "2*" pattern
				// must match exactly one dated copy.
				Assert.Equal(ProgramRun.SeededCode, run.Read("basecloudlink.txt"));
				Assert.Equal(ProgramRun.SeededCode, run.ReadOnly("basecloudlink.2*.txt"));
			}
		}

		[Fact]
		public void AnUnknownCloudCodeIsLoggedAndTheProgramGoesOn()
		{
			// A code of 32 characters overrides the link file, as RuleTests shows, and ScanHost
			// has no layout for it. RunUntilLogged also checks that the process is still alive
			// after the message.
			using (var run = new ProgramRun())
				run.RunUntilLogged("Layout from cloud appears to be corrupted",
					"--oddsmaker", "--cloud_link", "0123456789abcdef0123456789abcdef");
		}

		[Fact]
		public void OddsMakerWritesEachStrategysSortedTradesAndConfig()
		{
			using (var run = new ProgramRun())
			{
				run.RunToExit("--oddsmaker");
				Assert.Contains("[LoadImportCommandResponse] Received non-null body", run.Log);
				Assert.Equal(3, Rows(run.ReadOnly("base_strategies.*.csv")).Length);
				var lowFloat = run.Read("Low Float Long.csv");
				// The last two header columns come from the strategy's show columns.
				Assert.EndsWith(",RV,Float", lowFloat.Substring(0, lowFloat.IndexOf('\n')));
				var times = Rows(lowFloat).Select(row => Column(lowFloat, row, "Entry Time")).ToList();
				// Entry times are written as fixed-width date and time text, so string order is
				// time order.
				Assert.Equal(times.OrderBy(time => time), times);
				// ScanHost sends this trade twice, as the sorting-disabled test shows, and sorting
				// keeps one copy.
				Assert.Single(Rows(lowFloat), row => row.StartsWith("AAPL,2026-12-11 11:19:00"));
				Assert.NotEqual(Rows(run.Read("Gap Up Long.csv")), Rows(lowFloat));
				// The config file is the scrubbed strategy URL followed by direction, timeframe
				// and hold days, joined by '|'.
				Assert.Equal("http://www.scanhost.example/View.php?form=1&MinRV=3&MaxPrice=50&WN=Fade%20High%20RV%20Short" +
				             "&show1=SmartStopD|short|swing|2", run.Read("Fade_ High RV Short.config.txt"));
				Assert.EndsWith("|long|intraday|0", run.Read("Gap Up Long.config.txt"));
				// REPORT_STATUS_URL points at this ScanHost by default, so the completion report
				// lands in ScanHost's own log.
				Assert.EndsWith("status=complete", run.Read(Path.Combine("scanhost", "log.txt")).Trim());
			}
		}

		[Fact]
		public void OddsMakerFinishesWhenTheStatusServiceIsDown()
		{
			using (var run = new ProgramRun(statusServiceDown: true))
			{
				run.RunToExit("--oddsmaker");
				Assert.Contains("Couldn't report status: ", run.Log);
				// All three strategies still get a config file after the status report fails.
				Assert.Equal(3, Directory.GetFiles(run.Output, "*.config.txt").Length);
			}
		}

		[Fact]
		public void SortingDisabledWritesTheTradesAsTheServerSentThem()
		{
			using (var run = new ProgramRun())
			{
				run.RunToExit("--sorting_disabled", "--oddsmaker");
				// With sorting disabled, the output gets a .needs_sorting suffix and keeps the
				// server's order and repeats.
				var csv = run.Read("Low Float Long.csv.needs_sorting");
				var times = Rows(csv).Select(row => Column(csv, row, "Entry Time")).ToList();
				Assert.NotEqual(times.OrderBy(time => time), times);
				Assert.Equal(2, Rows(csv).Count(row => row.StartsWith("AAPL,2026-12-11 11:19:00")));
			}
		}

		/// <summary>
		/// The chosen date is two business days before today's trading date, so the server skips back two days:
		/// from ScanHost's newest history day, 2026-12-11, to 2026-12-09. The link and the output folder are
		/// those of the trading date before the chosen one.
		/// </summary>
		[Fact]
		public void OutOfSampleBaseTestsTheChosenDayOfTheLinkSavedForTheDayBefore()
		{
			using (var run = new ProgramRun())
			{
				// File names use yyyyMMdd, while the date argument uses yyyy-MM-dd.
				var linkDate = ProgramRun.TradingDaysAgo(3).ToString("yyyyMMdd");
				run.Write("basecloudlink." + linkDate + ".txt", ProgramRun.SeededCode);
				run.RunToExit("--oddsmaker_oosbase", ProgramRun.TradingDaysAgo(2).ToString("yyyy-MM-dd"));
				var csv = run.ReadOnly("Low Float Long.oosbase.csv", Path.Combine("oosperformance", linkDate));
				Assert.NotEmpty(Rows(csv));
				Assert.All(Rows(csv), row => Assert.StartsWith("2026-12-09 ", Column(csv, row, "Entry Time")));
			}
		}

		[Fact]
		public void OutOfSampleOptimizedTestsTheOptimizedConfigs()
		{
			using (var run = new ProgramRun())
			{
				var linkDate = ProgramRun.TradingDaysAgo(3).ToString("yyyyMMdd");
				run.Write("basecloudlink." + linkDate + ".txt", ProgramRun.SeededCode);
				run.Write("optimal_strategies.2026-12-08.csv", Optimized);
				run.RunToExit("--oddsmaker_oosopt", ProgramRun.TradingDaysAgo(2).ToString("yyyy-MM-dd"));
				var csv = run.ReadOnly("Low Float Long.oosopt.csv", Path.Combine("oosperformance", linkDate));
				Assert.NotEmpty(Rows(csv));
				// Low Float Long's optimized config sets MaxFloat=100, so this checks that the
				// optimized config, not the base one, was run.
				Assert.All(Rows(csv), row => Assert.True(double.Parse(Column(csv, row, "Float")) <= 100));
			}
		}

		[Fact]
		public void StageTwoTestsTheStageOneConfigs()
		{
			using (var run = new ProgramRun())
			{
				// Stage 2 reads the stage1 file, as GetLatestOptimizedFile does in RuleTests. This
				// config's MaxFloat=60 is then the bound each trade must meet.
				run.Write("optimal_strategies.2026-12-11.stage1.csv",
					"Base,Collab,OptimalFound,Source\nLow Float Long,form=1&MaxFloat=60&MinRV=1.5,1,opt\n");
				run.RunToExit("--stage", "2");
				Assert.Contains("Stage 2 for strategy Low Float Long changed from", run.Log);
				var csv = run.Read("Low Float Long.csv");
				Assert.NotEmpty(Rows(csv));
				Assert.All(Rows(csv), row => Assert.True(double.Parse(Column(csv, row, "Float")) <= 60));
			}
		}

		[Fact]
		public void PreOptimizedOddsMakerTestsEachAlertWithItsOwnDays()
		{
			using (var run = new ProgramRun())
			{
				SeedPreOptimized(run, "Pre RV,form=1&MinRV=1.5&WN=Pre," + PreOptimizedCode + "\n");
				// The pre-optimized subfolder is created before the run starts.
				Directory.CreateDirectory(Path.Combine(run.Output, "pre-optimized"));
				run.RunToExit("--pre_optimized_om");
				var csv = run.Read(Path.Combine("pre-optimized", "Pre RV.csv"));
				Assert.NotEmpty(Rows(csv));
				// The alert's own layout sets DaysOfTest to 1, so all entries fall on ScanHost's
				// newest history day.
				Assert.All(Rows(csv), row => Assert.StartsWith("2026-12-11", Column(csv, row, "Entry Time")));
			}
		}

		[Fact]
		public void UploadOptimizedSavesThePassingStrategiesToTheCloud()
		{
			using (var run = new ProgramRun())
			{
				run.Write("optimal_strategies.2026-12-11.csv", Optimized);
				run.RunToExit("--upload_optimized");
				Assert.Contains("Name=Fade_ High RV Short, exlusionReason=OosWinRate too low", run.Log);
				var set = Layout(run, run.ReadOnly("optimize_code.*.txt"));
				var strategies = set.SelectNodes("//STRATEGY").Cast<XmlElement>().ToList();
				Assert.Equal(new[] { "Gap Up Long (optimized)", "Low Float Long (optimized)" },
					strategies.Select(strategy => strategy.GetAttribute("NAME")));
				// Scrubbing adds SmartStopD as show1, because this config has no show columns.
				Assert.Equal("form=1&MinGap=3&MinPrice=5&WN=Gap%20Opt&show1=SmartStopD", strategies[0].GetAttribute("CONFIG"));
				Assert.Equal("60", strategies[0].GetAttribute("ExitTimeMinutesAfter"));
				var alerts = run.ReadOnly("optimized_alerts.*.csv").Split('\n');
				Assert.Equal("Base,Cloud", alerts[0]);
				// Alert names come from each config's URL-decoded WN value, in the order of the
				// optimized file.
				Assert.Equal(new[] { "Gap Opt", "Float Opt" }, alerts.Skip(1).Take(2).Select(line => line.Split(',')[0]));
				// The second column of an alert row is a cloud code whose layout starts with an
				// alert window.
				Assert.Equal("ALERT_WINDOW", ((XmlElement)Layout(run, alerts[1].Split(',')[1]).DocumentElement.FirstChild)
					.GetAttribute("FORM_TYPE"));
				// Splitting on the text gives one more piece than there are matches, so this
				// counts exactly two alert windows.
				Assert.Equal(2, run.ReadOnly("strategy_layout.xml").Split(new[] { "ALERT_WINDOW" }, 0).Length - 1);
			}
		}

		[Fact]
		public void PreOptimizedRestoresTheAlertsThenUploads()
		{
			using (var run = new ProgramRun())
			{
				// The Blank row has an empty config. Both rows share the seeded layout.
				SeedPreOptimized(run, "Blank,," + PreOptimizedCode + "\nPre RV,form=1&MinRV=1.5&WN=Pre," + PreOptimizedCode + "\n");
				// The job keeps running after its upload, so it is stopped once the save response
				// is logged.
				run.RunUntilLogged("Done with response for save to cloud MS.", "--pre_optimized");
				Assert.Contains("Found blank config for strategy Blank", run.Log);
				Assert.Contains("CONFIG=\"form=1&amp;MinRV=1.5&amp;WN=Pre\"", run.Read("strategy_layout.xml"));
			}
		}
	}
}
