using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using CommandLine;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.TIProData;
using CyleNia.TIProData.Configuration;
using CyleNia.TIProData.Interfaces;
using CyleNia.TIProGUI;
using CyleNia.XML;
using static CyleNia.XML.XmlHelper;

namespace AutoOptimizer
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Options bound by the CommandLine parser. The constructor tests the mode flags in a fixed
		/// order (oddsmaker, oddsmaker_oosbase, oddsmaker_oosopt, upload_optimized, pre_optimized,
		/// pre_optimized_om, stage), so if several are given only the first one takes effect. Modes
		/// run only when GetCommandLineArgs holds more than the program path.
		/// </summary>
		private class Options
		{
			/// <summary>
			/// An empty value keeps config.xml. Any value is appended to the executable's own
			/// directory in LoadConfiguration.
			/// </summary>
			[Option("config_file", Default = "",
				HelpText = "Use this to specify the XML file to be read in.")]
			public string ConfigFile { get; set; }

			/// <summary>
			/// Stage 1 run over the base strategies taken from the base cloud link.
			/// </summary>
			[Option("oddsmaker", Default = false,
				HelpText = "Use this option to run the default oddsmaker for a given stage.")]
			public bool OddsMaker { get; set; }

			/// <summary>
			/// Tests one day only (DaysOfTest 1, plus skip days from GetSkipDays) against the dated
			/// base cloud-link file. Results are written as .oosbase.csv under
			/// oosperformance\&lt;trading date&gt;.
			/// </summary>
			[Option("oddsmaker_oosbase", Default = false,
				HelpText = "Use this option to run the default oddsmaker for the out of sample for the base strategies.")]
			public bool OddsMakerOutOfSampleBase { get; set; }

			/// <summary>
			/// Same as oosbase, except that each base config is replaced by the matching config
			/// from the latest optimal_strategies file. Results are written as .oosopt.csv.
			/// </summary>
			[Option("oddsmaker_oosopt", Default = false,
				HelpText = "Use this option to run the default oddsmaker for the out of sample for the base strategies.")]
			public bool OddsMakerOutOfSampleOptimized { get; set; }

			/// <summary>
			/// Loads the optimized and pre-optimized lists, then restores the base layout so the
			/// optimized set can be built and saved to the cloud.
			/// </summary>
			[Option("upload_optimized", Default = false,
				HelpText = "Use this option to run the default oddsmaker for the out of sample for the base strategies.")]
			public bool UploadOptimized { get; set; }

			/// <summary>
			/// Restores each alert listed in the pre-optimized file from its cloud link, then
			/// uploads. The process exits at once if the file yields no configs.
			/// </summary>
			[Option("pre_optimized", Default = false,
				HelpText = "Use this option to run the default oddsmaker for the out of sample for the base strategies.")]
			public bool PreOptimized { get; set; }

			/// <summary>
			/// When set, Worker_DoWork skips SortRecords and appends .needs_sorting to the output
			/// path.
			/// </summary>
			[Option("sorting_disabled", Default = false,
				HelpText =
					"Use this option to disable sorting of the Odds Maker results. When enabled, result files are written with .needs_sorting extension.")]
			public bool SortingDisabled { get; set; }


			/// <summary>
			/// Restores the pre-optimized alerts and runs OddsMaker on them, using each alert's own
			/// DaysOfTest and writing into the pre-optimized subfolder.
			/// </summary>
			[Option("pre_optimized_om", Default = false,
			 HelpText = "Use this option to run the default oddsmaker for the out of sample for the base strategies.")]
			public bool PreOptimizedOddsMaker { get; set; }

			/// <summary>
			/// A stage N above 1 makes each base strategy use the config from the
			/// optimal_strategies file whose name ends in stage(N-1).csv, when one exists.
			/// </summary>
			[Option("stage", Default = null,
				HelpText = "Specifies which stage to run in.")]
			public int? Stage { get; set; }

			/// <summary>
			/// Used instead of the configured link file only when it is exactly 32 characters long
			/// (LooksLikeCloudLink).
			/// </summary>
			[Option("cloud_link", Default = "",
				HelpText = "Specifies which stage to run in.")]
			public string CloudLink { get; set; }

			/// <summary>
			/// Makes StrategyMatchesRules accept everything. UpdateMultiStrategy still requires
			/// OptimalFound.
			/// </summary>
			[Option("match_all", Default = false,
				HelpText = "Use this option to have all strategies go into optimized set for MS window.")]
			public bool MatchAll { get; set; }

			/// <summary>
			/// Compared with &gt;=, while the other thresholds use strict comparisons. With the
			/// defaults a score of exactly 11 passes, but a win rate of exactly 59.0 does not.
			/// </summary>
			[Option("min_system_score", Default = 11,
				HelpText = "Min value for system score for an optimized strategy to make the final list.")]
			public int MinSystemScore { get; set; }

			[Option("min_oos_winrate", Default = 59.0,
				HelpText = "Min value for out of sample win rate for an optimized strategy to make the final list.")]
			public double MinOosWinRate { get; set; }

			[Option("min_oos_pf", Default = 1.8,
				HelpText = "Min value for out of sample profit factor for an optimized strategy to make the final list.")]
			public double MinOosProfitFactor { get; set; }

			/// <summary>
			/// The trade count must lie strictly between min and max. With the defaults 100 and
			/// 500, counts 101 to 499 pass.
			/// </summary>
			[Option("min_trade_count", Default = 100,
				HelpText = "Min value for trade count for an optimized strategy to make the final list.")]
			public int MinTradeCount { get; set; }

			[Option("max_trade_count", Default = 500,
				HelpText = "Max value for trade count for an optimized strategy to make the final list.")]
			public int MaxTradeCount { get; set; }
		}

		/// <summary>
		/// One base or pre-optimized strategy to be tested. As a struct it is copied on every
		/// assignment, so a flag set on a local copy stays on that copy. It is also a key in _csvs,
		/// where equality compares every field.
		/// </summary>
		public struct OddsMakerStrategy
		{
			/// <summary>
			/// Scrubbed through ScrubStrategyName. Used for the output file name and as the key in
			/// _strategyPercentComplete and _completed.
			/// </summary>
			public string Name;
			/// <summary>
			/// Scrubbed config string, which is the key into _configToOddsMakerStrategy.
			/// </summary>
			public string Config;
			/// <summary>
			/// Column-expanded config from _configToColumnConfig, filled in by bgw_DoWork just
			/// before the request is built.
			/// </summary>
			public string EntryCondition;
			/// <summary>
			/// Entry and exit settings, read from the layout XML or from a restored alert window.
			/// </summary>
			public OddsMakerConfiguration.OddsMakerConfigMemento OddsMakerRequest;
			public bool Completed;
			public bool Started;
			public double PercentComplete;
		};

		/// <summary>
		/// One row of an optimal_strategies CSV. Any metric whose column is missing or unparsable
		/// stays 0.
		/// </summary>
		public struct OptimizedStrategy
		{
			public string BaseName;
			/// <summary>
			/// True only when the OptimalFound cell is exactly "1".
			/// </summary>
			public bool OptimalFound;
			public string Config;
			public string Source;

			public double InSampleWinRate;
			public double InSampleProfitFactor;

			public double OutOfSampleWinRate;
			public double OutOfSampleProfitFactor;

			public int TradeCount;
			public int MaxTradesPerDay;

			public double SystemScore;
		};

		/// <summary>
		/// Holds the root element of the config file. The Node(_config, name) lookups search its
		/// children.
		/// </summary>
		List<XmlNode> _config = new List<XmlNode>();
		readonly string _mainConfigFile = "config.xml";

		private ConnectionMaster _connectionMaster = null;

		/// <summary>
		/// Maps each live OddsMaker to the strategy copy it runs. Progress and CSV events from
		/// senders not in this map are ignored. The map is only touched on the UI thread.
		/// </summary>
		private Dictionary<OddsMaker, OddsMakerStrategy> _oddsMakers =
			new Dictionary<OddsMaker, OddsMakerStrategy>();

		GeneralInfo _generalInfo = null;
		/// <summary>
		/// Stays null until a layout or the pre-optimized file has been loaded. bgw_DoWork and
		/// UpdateStatus both read it.
		/// </summary>
		List<OddsMakerStrategy> _oddsMakerStrategies = null;
		/// <summary>
		/// Records the first CSV seen for each strategy, so repeated CSV events for the same
		/// strategy are dropped.
		/// </summary>
		Dictionary<OddsMakerStrategy, string> _csvs = new Dictionary<OddsMakerStrategy, string>();

		/// <summary>
		/// Maps a scrubbed config to its strategy, so OnLoaded can find the strategy when columns
		/// arrive.
		/// </summary>
		Dictionary<string, OddsMakerStrategy> _configToOddsMakerStrategy =
			new Dictionary<string, OddsMakerStrategy>();

		/// <summary>
		/// _started holds strategies and _completed holds names. QuitIfComplete compares only the
		/// two counts.
		/// </summary>
		List<OddsMakerStrategy> _started = new List<OddsMakerStrategy>();
		List<string> _completed = new List<string>();
		string _outputDirectory = ".";
		string _preOptimizedStrategiesFile = "";
		Dictionary<string, OddsMakerStrategy> _configToOddsMakerPreOptimized =
			new Dictionary<string, OddsMakerStrategy>();

		/// <summary>
		/// Maps a scrubbed config to its base name from the pre-optimized file. FormRestored uses
		/// it to name the restored alert. It is never cleared.
		/// </summary>
		Dictionary<string, string> _preOptimizedBaseNames = new Dictionary<string, string>();

		List<AlertForm> _preOptimizedAlertForms = new List<AlertForm>();

		MainForm.Options _options = null;

		private bool _commandLineMode = false;
		private bool _loadingPreOptimized = false;
		private bool _doingOddsMakerPreOptimized = false;
		private bool _oddsMakerOutOfSampleBase = false;
		private bool _oddsMakerOutOfSampleOptimal = false;
		private int _stage = 1;
		private DateTime _usingDate = DateTime.Now;
		private bool _sortingDisabled = false;
		private bool _matchAll = false;

		private LayoutManager _layoutManager = null;
		/// <summary>
		/// Maps each pre-optimized config to whether its alert window has been restored. Loading is
		/// finished once every value is true.
		/// </summary>
		Dictionary<string, bool> _finishedLoadingFromCloud = new Dictionary<string, bool>();
		/// <summary>
		/// Decides whether an imported layout is turned into OddsMaker requests (true) or restored
		/// as windows (false).
		/// </summary>
		private bool _doingOddsmaker = true;

		private DateTime? _oddsMakerStartTime = null;
		private readonly object _csvLock = new object();
		/// <summary>
		/// Latest percent per strategy name, summed by UpdateStatus.
		/// </summary>
		private Dictionary<string, double> _strategyPercentComplete = new Dictionary<string, double>();
		/// <summary>
		/// Starts at -1, so the first update can never be logged as a drop.
		/// </summary>
		private double _lastPercentComplete = -1;
		private string _lastStrategyPercentComplete = "";
		private string _lastStrategyPercentDebug = "";
		DateTime? _lastReportedStatus = null;
		/// <summary>
		/// Minimum gap between status reports, unless the completion report is still owed.
		/// </summary>
		int _minReportStatusFrequencySeconds = 15;
		string _reportStatusUrl = "";
		string _reportStatusUsername = "";
		string _reportStatusPassword = "";
		bool _reportedCompletion = false;
		/// <summary>
		/// Maps a scrubbed config to whether its columns have arrived. OddsMaker starts only when
		/// every entry is true.
		/// </summary>
		Dictionary<string, bool> _receivedColumns = new Dictionary<string, bool>();
		/// <summary>
		/// Maps a settings string to the config string rebuilt with all its columns.
		/// </summary>
		Dictionary<string, string> _configToColumnConfig = new Dictionary<string, string>();
		Dictionary<string, OptimizedStrategy> _optimizedStrategies = new Dictionary<string, OptimizedStrategy>();

		/// <summary>
		/// Maps a base name to the previous stage's config. Used only when the stage is above 1.
		/// </summary>
		Dictionary<string, string> _previousStageOptimizedStrategies =
			new Dictionary<string, string>();

		/// <summary>
		/// Set by FormRestored on the first restored MultiStrategy window.
		/// MultiStrategyFormRestored does nothing until it is set.
		/// </summary>
		bool _layoutRestoreFlag = false;
		/// <summary>
		/// Forms sent to the cloud, and forms whose cloud response has arrived. FinishedAlertClouds
		/// compares the two counts.
		/// </summary>
		List<AlertForm> _savingToCloud = new List<AlertForm>();
		List<AlertForm> _receivedCloudResponse = new List<AlertForm>();
		/// <summary>
		/// Set when a multi-strategy save is sent. The first alert response after that overwrites
		/// the alert CSV with a header, and later responses append.
		/// </summary>
		private bool _cloudAlertsStarted = false;

		string SMART_STOP_CODE = "SmartStopD";

		/// <summary>
		/// The order of steps matters. Options come first because they may rename the config file.
		/// LoadConfiguration must come before any mode, since it creates _connectionMaster and sets
		/// _outputDirectory. It runs before the date argument is read, so the dated cloud-link file
		/// it writes is named from the current time.
		/// </summary>
		public MainForm()
		{
			InitializeComponent();

			var args = System.Environment.GetCommandLineArgs();

			var options = new MainForm.Options();
			// The lambda replaces the default options only when parsing succeeds.
			var commandLineResults = Parser.Default.ParseArguments<MainForm.Options>(args).WithParsed(parsed => options = parsed);
			// At this point _outputDirectory is still ".", so the failure is logged under the
			// working directory before the process exits with code 1.
			if (commandLineResults.Tag == ParserResultType.NotParsed)
			{
				LogMessage("Application exited since command line arguments couldn\'t be parsed.");
				System.Environment.Exit(1);
			}

			_options = options;
			if (_options.ConfigFile != "")
				_mainConfigFile = _options.ConfigFile;

			_sortingDisabled = _options.SortingDisabled;
			if (_sortingDisabled)
				LogMessage("Running with sorting DISABLED");
			else
				LogMessage("Running with sorting ENABLED");

			_matchAll = _options.MatchAll;
			if (_matchAll)
				LogMessage("Running with match_all ENABLED");
			else
				LogMessage("Running with match_all DISABLED");

			LoadConfiguration();
			MultiStrategy.RegisterLayout();
			AlertForm.RegisterLayout();

			// Layout restores call these hooks: FormRestored for every window, and
			// MultiStrategyFormRestored for multi-strategy windows.
			GuiEnvironment.FormLayoutRestoredCode = FormRestored;
			GuiEnvironment.MultiStrategyRestoredCode = MultiStrategyFormRestored;

			_layoutManager = LayoutManager.Instance();

			// The date is taken from the third element of GetCommandLineArgs, after the program
			// path and one other argument. A value in any other position is ignored.
			Regex regex = new Regex(@"^\d{4}-\d{2}-\d{2}$");

			if (args.Length > 2 && regex.Match(args[2]).Success)
			{
				string[] bits = args[2].Split('-');
				// The date is built at midnight. GetLatestTradingDate treats hour 0 as before
				// 18:00, so a Wednesday argument resolves to Tuesday.
				_usingDate = new DateTime(int.Parse(bits[0]), int.Parse(bits[1]), int.Parse(bits[2]));
				LogMessage("Using command line date: " + _usingDate.ToString("yyyyMMdd"));
			}
			else
			{
				_usingDate = DateTime.Now;
			}

			string tradingDateString = GetLatestTradingDate().ToString("yyyyMMdd");
			LogMessage("Using trading date: " + tradingDateString +
			           ", current time is " + DateTime.Now.ToString("yyyyMMdd hh:mm:ss"));


			// Without arguments no mode starts, and the form waits for button clicks.
			if (args.Length > 1)
			{
				if (options.OddsMaker)
				{
					_stage = 1;
					_commandLineMode = true;
					LogMessage("doing oddsmaker");
					LoadStrategies();
				}
				else if (options.OddsMakerOutOfSampleBase)
				{
					_stage = 1;
					_commandLineMode = true;
					_oddsMakerOutOfSampleBase = true;
					_oddsMakerOutOfSampleOptimal = false;
					CreateOOSPerformanceDirectory();
					LogMessage("doing oddsmaker_oosbase");
					LoadStrategies();
				}
				else if (options.OddsMakerOutOfSampleOptimized)
				{
					_stage = 1;
					_commandLineMode = true;
					_oddsMakerOutOfSampleBase = false;
					_oddsMakerOutOfSampleOptimal = true;
					LogMessage("doing oddsmaker_oosopt");
					CreateOOSPerformanceDirectory();
					// Optimized configs must be loaded before LoadStrategies, because
					// GetOddsMakerRequests swaps them in by base name when the layout response
					// arrives.
					GetOptimizedStrategies();
					LoadStrategies();
				}
				else if (options.UploadOptimized)
				{
					_commandLineMode = true;
					_doingOddsmaker = false;
					LogMessage("doing upload_optimized");
					GetOptimizedStrategies();
					GetPreOptimizedStrategies();
					LogMessage("done with GetOptimizedStrategies and GetPreOptimizedStrategies");
					// Uploads right away only when the pre-optimized file gave no configs.
					// Otherwise FormRestored calls UploadStrategies after the last pre-optimized
					// alert window has been restored.
					if (_finishedLoadingFromCloud.Keys.Count == 0)
					{
						LogMessage("doing UploadStrategies");
						UploadStrategies();
						LogMessage("done with UploadStrategies");
					}
				}
				else if (options.PreOptimized)
				{
					_commandLineMode = true;
					_doingOddsmaker = false;
					_loadingPreOptimized = true;
					LogMessage("doing pre_optimized");
					GetPreOptimizedStrategies();
					LogMessage("done with pre_optimized");
					// Nothing to wait for, so the process exits instead of leaving an idle form.
					if (_preOptimizedBaseNames.Count == 0)
						Environment.Exit(0);
				}
				else if (options.PreOptimizedOddsMaker)
				{
					_commandLineMode = true;
					_doingOddsmaker = false;
					_doingOddsMakerPreOptimized = true;
					_loadingPreOptimized = true;
					LogMessage("doing pre_optimized");
					GetPreOptimizedStrategies();
					LogMessage("done with pre_optimized");
					if (_preOptimizedBaseNames.Count == 0) Environment.Exit(0);
				}
				else if (options.Stage != null)
				{
					try
					{
						_commandLineMode = true;
						_doingOddsmaker = true;
						_stage = options.Stage.Value;
						LogMessage("doing stage " + _stage.ToString());
						// Previous-stage configs must be loaded before LoadStrategies so
						// GetOddsMakerRequests can swap them in. Exceptions are only logged, and
						// the form stays open.
						LoadStageOneOptimizedStrategies();
						LoadStrategies();
					}
					catch (Exception ex)
					{
						LogMessage("[Exception] MainForm " + ex.Message + ", st=" + ex.StackTrace);
					}
				}
			}
		}

		/// <summary>
		/// Reads the pre-optimized CSV (columns Base, Collab, Cloud). For each non-blank config it
		/// records the config as pending and the base name, then sends a cloud import for its link.
		/// The responses restore alert windows, which FormRestored counts, so loading is not
		/// finished when this method returns. A missing file means nothing happens.
		/// </summary>
		private void GetPreOptimizedStrategies()
		{
			try
			{
				if (File.Exists(_preOptimizedStrategiesFile))
				{
					_preOptimizedAlertForms.Clear();
					// A new list, because FormRestored appends each restored pre-optimized
					// strategy to it.
					_oddsMakerStrategies = new List<OddsMakerStrategy>();
					_finishedLoadingFromCloud.Clear();
					var csv = System.IO.File.ReadAllText(_preOptimizedStrategiesFile);
					TextReader tr = new StringReader(csv);
					CsvReader cr = new CsvReader(tr, true);
					cr.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
					string[] headers = cr.GetFieldHeaders();
					// [start]-------------- Load optimal_strategies csv

					while (cr.ReadNextRecord())
					{
						var baseName = cr["Base"];
						// A blank Collab is kept blank rather than scrubbed. ScrubConfig would add
						// a prefix and a smart-stop column, so the result would never be blank.
						var config = cr["Collab"] == "" ? "" : ScrubConfig(cr["Collab"]);
						var cloud = cr["Cloud"];
						if (config != "")
						{
							if (!_finishedLoadingFromCloud.ContainsKey(config))
								_finishedLoadingFromCloud.Add(config, false);
							if (!_preOptimizedBaseNames.ContainsKey(config))
								_preOptimizedBaseNames.Add(config, baseName);
							_loadingPreOptimized = true;
							LogMessage(
								"[GetPreOptimizedStrategies] Going to load pre-optimized strategy from cloud: " +
								baseName + ", cloud=" + cloud);

							// Each row sends its own import request, and the responses arrive
							// later through LoadImportCommandResponse.
							LoadCloudLink(cloud);
						}
						else
						{
							LogMessage("[GetPreOptimizedStrategies] Found blank config for strategy " +
							           baseName);
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage("[GetPreOptimizedStrategies] got exception: " + ex.Message + ", st=" +
				           ex.StackTrace);
			}
		}

		private void CreateOOSPerformanceDirectory()
		{
			// For example, output directory D and trading date yyyyMMdd give
			// D\oosperformance\yyyyMMdd. This is the folder oddsMaker_OddsMakerCSV writes to in
			// the OOS modes.
			string dir = _outputDirectory + @"\oosperformance\" +
			             GetLatestTradingDate().ToString("yyyyMMdd");
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
		}

		/// <summary>
		/// Adds the message to the list box on the UI thread, then appends a timestamped line to
		/// the daily log file. File errors are swallowed, so logging never throws. Because
		/// FileShare.None is used, a line written while another call holds the file is lost from
		/// the file but still shown.
		/// </summary>
		private void LogMessage(string message)
		{
			this.InvokeIfRequired(() => { listBoxMessages.Items.Add(message); });

			try
			{
				string logPath = getLogPath("log");

				using (FileStream stream = new FileStream(logPath, FileMode.Append, FileAccess.Write,
				           FileShare.None))
				{
					using (StreamWriter sw = new StreamWriter(stream))
					{
						sw.WriteLine(getNow() + "\t" + message);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// For example, prefix "log" gives &lt;output&gt;\log.yyyyMMdd.txt, using the real current
		/// date rather than the trading date.
		/// </summary>
		public string getLogPath(string prefix)
		{
			DateTime now = DateTime.Now;

			string basepath = _outputDirectory;
			string ymd = now.ToString(@"yyyyMMdd");
			string ret = basepath +
			             @"\" + prefix + "." + ymd + ".txt";
			return ret;
		}

		private string getNow()
		{
			return DateTime.Now.ToString(@"HH:mm:ss.ffff");
		}

		/// <summary>
		/// Reads the link saved by WriteBaseCloudLinkFile for that date. Returns "" when the file
		/// is missing or unreadable, and LoadStrategies treats "" as nothing to load.
		/// </summary>
		string GetCloudLinkForDate(DateTime date)
		{
			var ret = "";
			var cloudLinkFile = _outputDirectory + @"\basecloudlink." + date.ToString("yyyyMMdd") + ".txt";
			if (System.IO.File.Exists(cloudLinkFile))
			{
				try
				{
					ret = System.IO.File.ReadAllText(cloudLinkFile);
				}
				catch
				{
					ret = "";
				}
			}

			return ret;
		}

		/// <summary>
		/// Picks a cloud link and imports it. The response decides what happens next, according to
		/// _doingOddsmaker.
		/// </summary>
		private void LoadStrategies()
		{
			var cloudLink = GetBaseStrategyCloudLink();
			if (_oddsMakerOutOfSampleBase || _oddsMakerOutOfSampleOptimal)
			{
				// The OOS modes use the link stored for the trading date, so they test the same
				// base set that was exported that day.
				cloudLink = GetCloudLinkForDate(GetLatestTradingDate(_usingDate));
			}

			LogMessage("Going to load cloudLink: " + cloudLink);
			if (cloudLink == "")
				return;

			LoadCloudLink(cloudLink);
		}

		private void LoadCloudLink(string cloudLink)
		{
			// The cloud_import command carries the link as its code. The same dictionary is reused
			// when the request is resent.
			Dictionary<string, byte[]> message = TalkWithServer.CreateMessage("command", "cloud_import",
				"code", cloudLink);

			SendLoadImportCommand(message);
			// Start stays disabled until UpdateStatus reaches 100 percent.
			this.InvokeIfRequired(() => { buttonStart.Enabled = false; });
		}

		private void SendLoadImportCommand(object command)
		{
			try
			{
				// The message is also passed as the client id, so LoadImportCommandResponse can
				// resend exactly the same request.
				_connectionMaster.SendManager.SendMessage(
					(Dictionary<string, byte[]>)command,
					LoadImportCommandResponse,
					false, command, null);
			}
			catch (Exception ex)
			{
				LogMessage("[Exception] SendLoadImportCommand: " + ex.Message + " st=" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Handles the response to a cloud import request, resending the request when no body arrives.
		/// </summary>
		/// <param name="body">The contents of the xml file with the layout.</param>
		/// <param name="clientid">The original request, used to resend it.</param>
		private void LoadImportCommandResponse(byte[] body, object clientid)
		{
			if (body == null)
			{
				LogMessage(
					"[LoadImportCommandResponse] Received null body from request to load a cloud link, trying to resend.");
				// Each null body triggers another send straight away, with no count or delay.
				SendLoadImportCommand(clientid);
			}
			else
			{
				LoadImportCommandResponse(body);
			}
		}


		/// <summary>
		/// The response wraps a LAYOUT node whose text is itself an XML document. That inner
		/// document is parsed and either turned into OddsMaker strategies or restored as windows.
		/// </summary>
		private void LoadImportCommandResponse(byte[] body)
        {
            // Used only for the log line when the layout cannot be parsed.
            string bodyString = System.Text.Encoding.UTF8.GetString(body);
            // fetch LAYOUT node
            var layoutXml = Node(Node(Get(body), 0), "LAYOUT");
            var clearPrevious = Property(layoutXml, "CLEAR_PREVIOUS", false);
            var layoutDocument = Get(System.Text.Encoding.UTF8.GetBytes(XmlHelper.Text(layoutXml, "")));
            // Null when the LAYOUT text is empty or is not XML. Only a log line follows, so
            // nothing else in the run starts.
            if (layoutDocument == null) {
                var e = new StringBuilder("Unable to load this item.");
				if (XmlHelper.Text(layoutXml, "") == "")
					e.Append(" (Not found.)");
				else
					e.Append(" (Corrupted.)");
				LogMessage("[LoadImportCommandResponse] Layout from cloud appears to be corrupted: " + bodyString);
				return;
			}
			else
			{
				LogMessage("[LoadImportCommandResponse] Received non-null body");
				if (_doingOddsmaker)
					_oddsMakerStrategies = GetOddsMakerRequests(layoutDocument);
				else
				{
					XmlNode firstNode = Node(layoutDocument, 0);
					LogMessage("[LoadImportCommandResponse] Loading this layout: " +
					           firstNode.OuterXml);
					this.InvokeIfRequired(() =>
					{
						try
						{
                            // The restore runs on the UI thread, and each window it creates comes
                            // back through FormRestored and MultiStrategyFormRestored.
                            _layoutManager.Restore(firstNode, false,
                            false, false, "", "", -100, false);
						}
						catch (Exception ex)
						{
							LogMessage("[LoadImportCommandResponse] Exception in calling restore: " +
							           ex.StackTrace);
						}
					});
				}
			}
		}

		/// <summary>
		/// Runs bgw_DoWork on a pool thread. The start time feeds the finish-time estimate in
		/// UpdateStatus and the start_time field of ReportStatus.
		/// </summary>
		private void StartOddsMaker()
		{
			BackgroundWorker worker = new BackgroundWorker();
			worker.DoWork += bgw_DoWork;
			worker.RunWorkerCompleted += bgw_RunWorkerCompleted;
			worker.RunWorkerAsync();
			_oddsMakerStartTime = DateTime.Now;
		}

		private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		}

		/// <summary>
		/// Starts one OddsMaker per strategy in list order. Each is a copy with its flags cleared
		/// and, if OnLoaded produced one, the column-expanded config as its entry condition.
		/// Otherwise EntryCondition keeps its value, which is null for strategies built from the
		/// layout or the pre-optimized alerts.
		/// </summary>
		void bgw_DoWork(object sender, DoWorkEventArgs e)
		{
			for (int i = 0; i < _oddsMakerStrategies.Count; i++)
			{
				OddsMakerStrategy strategy = _oddsMakerStrategies[i];
				strategy.Completed = false;
				strategy.Started = false;

				if (_configToColumnConfig.ContainsKey(strategy.Config))
					strategy.EntryCondition = _configToColumnConfig[strategy.Config];
				DoOddsMaker(strategy);
			}
		}

		/// <summary>
		/// Builds the request, subscribes the progress, CSV and status handlers, and starts the run
		/// if the manager allows it. The strategy is registered in _oddsMakers and _started whether
		/// or not Start ran.
		/// </summary>
		private void DoOddsMaker(OddsMakerStrategy oddsMakerStrategy)
		{
			OddsMakerRequest request =
				GetOddsMakerRequest(oddsMakerStrategy.OddsMakerRequest, oddsMakerStrategy.EntryCondition);
			// Overrides the SameAsInCriteria value set by GetOddsMakerRequest.
			request.ColumnConfig = OddsMakerColumnConfiguration.InPlayForm;
			// A static setting, so it applies to every OddsMaker the manager creates.
			OddsMakerManager.LotsOfResults = true;
			
			OddsMaker oddsMaker = _connectionMaster.OddsMakerManager.GetOddsMaker(request);
			oddsMaker.OddsMakerProgressXml += oddsMaker_OddsMakerProgressXml;
			oddsMaker.OddsMakerCSV += oddsMaker_OddsMakerCSV;
			oddsMaker.OddsMakerStatus += oddsMaker_OddsMakerStatus;
			if (oddsMaker.CanStart())
			{
				oddsMaker.Start();
				oddsMakerStrategy.Started = true;
				oddsMakerStrategy.PercentComplete = 0;
			}

			// The maps are updated on the UI thread, where the progress and CSV handlers also read
			// them.
			this.InvokeIfRequired(() =>
			{
				_oddsMakers.Add(oddsMaker, oddsMakerStrategy);
				_started.Add(oddsMakerStrategy);
				int started = _started.Count;
				listBoxMessages.Items.Add("Started OddsMaker for strategy: " + oddsMakerStrategy.Name + " (" +
				                          started + ")");
			});
		}

		private void oddsMaker_OddsMakerStatus(OddsMaker sender)
		{
			if (sender.OddsMakerDisposition != OddsMakerDisposition.SearchingOtherPlatformServers)
			{
				var text = sender.OddsMakerDisposition.ToString();
			}
		}

		/// <summary>
		/// Runs on the UI thread. Only the first CSV per strategy is taken. The handler picks the
		/// output and config paths for the current mode, then leaves sorting and writing to a
		/// background worker.
		/// </summary>
		private void oddsMaker_OddsMakerCSV(string csv, OddsMaker sender)
		{
			this.InvokeIfRequired(() =>
			{
				if (_oddsMakers.ContainsKey(sender))
				{
					lock (_csvLock)
					{
						OddsMakerStrategy strategy = _oddsMakers[sender];
						// For some reason, while we are running, the strategy is coming through multiple times.
						if (_csvs.ContainsKey(strategy))
						{
							// The lock covers only this block. A duplicate returns here, before
							// the QuitIfComplete check below.
							LogMessage("Already started processing CSV for strategy: " + strategy.Name);
							return;
						}

						_csvs.Add(strategy, csv);
						// Counts this strategy as done for the log, although _completed grows only
						// after the worker has written the files.
						int completed = _completed.Count + 1;
						int started = _started.Count;
						LogMessage("Done with strategy: " + strategy.Name + " (" + completed + " of " + started +
						           ")");
						// The file name is QuoteFileName of the strategy name, trimmed. The CSV
						// goes in the output directory unless a mode below redirects it.
						string filename = FileNameMethod.QuoteFileName(strategy.Name);
						filename = filename.Trim();
						string path = _outputDirectory + @"\" + filename + ".csv";
						if (_oddsMakerOutOfSampleBase)
							path = _outputDirectory + @"\oosperformance\" +
							       GetLatestTradingDate().ToString("yyyyMMdd") + @"\" + filename +
							       ".oosbase.csv";
						else if (_oddsMakerOutOfSampleOptimal)
							path = _outputDirectory + @"\oosperformance\" +
							       GetLatestTradingDate().ToString("yyyyMMdd") + @"\" + filename +
							       ".oosopt.csv";
						// The config file always sits in the output directory, except in
						// pre-optimized OddsMaker mode.
						string configPath = _outputDirectory + @"\" + filename + ".config.txt";

						if (_doingOddsMakerPreOptimized)
						{
							// Pre-optimized mode overrides the OOS paths too, and moves the config
							// file into the same pre-optimized folder.
							path = _outputDirectory + @"\pre-optimized\" + filename + ".csv";
							configPath = _outputDirectory + @"\pre-optimized\" + filename + ".config.txt";
						}

						UpdateStatus();
						BackgroundWorker worker = new BackgroundWorker();
						worker.DoWork += Worker_DoWork;
						worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
						CsvWorkerArguments workerArgs = new CsvWorkerArguments();
						workerArgs.ConfigFileName = configPath;
						workerArgs.Csv = csv;
						workerArgs.FileName = path;
						workerArgs.Strategy = strategy;
						worker.RunWorkerAsync(workerArgs);
						LogMessage("Started worker to process csv for strategy: " + strategy.Name);
					}

					// Usually false here, since the worker has only just been queued.
					// Worker_RunWorkerCompleted checks again after the write.
					if (_commandLineMode)
						QuitIfComplete();
				}
			});
		}

		/// <summary>
		/// Checks again once the worker has finished, because Worker_DoWork adds to _completed only
		/// after writing.
		/// </summary>
		private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.InvokeIfRequired(() =>
			{
				if (_commandLineMode)
					QuitIfComplete();
			});
		}

		private class CsvWorkerArguments
		{
			public OddsMakerStrategy Strategy;
			public string FileName;
			public string Csv;
			public string ConfigFileName;
		}

		/// <summary>
		/// Runs on a pool thread. It writes the sorted (or .needs_sorting) CSV, then a one-line
		/// config file of the form &lt;prefix&gt;&lt;config&gt;|direction|timeframe|holdDays. For
		/// example, a short strategy that exits at the close 3 days out gives ...|short|swing|3,
		/// and a long strategy that exits after N minutes gives ...|long|intraday|0.
		/// </summary>
		private void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			if (e.Argument as CsvWorkerArguments == null)
				return;
			var args = (CsvWorkerArguments)e.Argument;
			var csv = args.Csv;
			var path = args.FileName;
			var strategy = args.Strategy;
			var configPath = args.ConfigFileName;
			try
			{
				LogMessage("Starting to process CSV records for strategy: " + strategy.Name);

				// Without sorting, the raw CSV is written unchanged under the .needs_sorting name.
				if (_sortingDisabled)
					path = path + ".needs_sorting";
				else
					csv = SortRecords(csv);
				System.IO.File.WriteAllText(path, csv);

				var direction = "long";
				if (strategy.OddsMakerRequest.Long == false)
					direction = "short";
				var timeframe = "intraday";
				if (GetTimeframe(strategy.OddsMakerRequest) == false)
					timeframe = "swing";
				var holdDays = GetHoldDays(strategy.OddsMakerRequest);
				System.IO.File.WriteAllText(configPath, "http://www.scanhost.example/View.php?" +
				                                        strategy.Config + "|" + direction + "|" +
				                                        timeframe + "|" +
				                                        holdDays);
				// Marshalled to the UI thread, so _completed only changes there.
				this.InvokeIfRequired(() => _completed.Add(strategy.Name));
				LogMessage("Done processing CSV records for strategy: " + strategy.Name);
			}
			catch (Exception ex)
			{
				// After a failure the strategy never enters _completed, so the started and
				// completed counts stay unequal.
				LogMessage("Exception in writing results file: " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Parses the CSV with headers and builds an OddsMakerTradeRecord for each row, mapping it
		/// to the row's raw text. The trades are ordered by EntryTime and deduplicated, and the
		/// header plus the raw rows of the surviving trades are written back out. Rows whose
		/// parsing throws are dropped silently.
		/// </summary>
		private string SortRecords(string csv)
		{
			TextReader tr = new StringReader(csv);
			CsvReader cr = new CsvReader(tr, true);
			cr.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
			var trades = new List<OddsMakerTradeRecord>();
			// Read in the headers.
			string[] headers = cr.GetFieldHeaders();
			// Track all rows by the trade object
			Dictionary<OddsMakerTradeRecord, string> recordMap = new Dictionary<OddsMakerTradeRecord, string>();
			// Track the count of all records
			var recordCount = 0;
			// Sized from the header's field count and reused for every row by CopyCurrentRecordTo.
			var buffOut = new string[cr.FieldCount];

			// Iterate over all rows/records in the csv.
			while (cr.ReadNextRecord())
			{
				recordCount += 1;
				try
				{
					// Grab the entry details to create an OddsMakerTradeRecord which we'll use to order those trades.
					var trade = OddsMakerResults.GetTradeFromCsvRecord(cr, true, false, false);
					for (var c = 0; c < headers.Length; ++c)
					{
						// Save each column value on the trade, keyed by its header.
						trade.AddFilter(headers[c], cr[c]);
					}

					// Track order by timestamp
					trades.Add(trade);
					// Copy the raw columns from the record
					cr.CopyCurrentRecordTo(buffOut);
					// Create a delimited string from the raw data
					var output = string.Join(cr.Delimiter.ToString(), buffOut);
					// Map the trade to its raw row
					recordMap.Add(trade, output);
				}
				catch (Exception ex)
				{
					var s = ex.ToString();
				}
			}

			// Order the trades by entry date
			trades = trades.OrderBy((x) => x.EntryTime).ToList();
			// Remove any duplicate trades
			trades = OddsMakerResults.DeduplicateTrades(trades);
			// Setup the headers for the output
			var outputBody = String.Join(",", headers) + Environment.NewLine;
			// Iterate over each trade, and find its raw values
			foreach (var trade in trades)
			{
				// Only trades that kept a raw row are written. Trade records are the dictionary
				// keys, so lookup depends on their equality.
				if (recordMap.ContainsKey(trade))
					outputBody += recordMap[trade] + Environment.NewLine;
			}

			// Return the csv string.
			return outputBody;
		}

		/// <summary>
		/// True means intraday (exit a number of minutes after entry, or at a time of day). False
		/// means swing, as written to the config file.
		/// </summary>
		private bool GetTimeframe(OddsMakerConfiguration.OddsMakerConfigMemento oddsMakerRequest)
		{
			if (oddsMakerRequest.UseExitTimeMinutesAfter) return true;
			if (oddsMakerRequest.UseExitAtTimeOfDay) return true;
			return false;
		}

		/// <summary>
		/// The hold is 0 unless the exit is at a future open or close. In that case it is that
		/// exit's day count.
		/// </summary>
		private int GetHoldDays(OddsMakerConfiguration.OddsMakerConfigMemento oddsMakerRequest)
		{
			int days = 0;
			if (oddsMakerRequest.UseExitTimeFutureOpen) // At Open XXX Days From Now
				days = oddsMakerRequest.ExitTimeOpenDays;
			else if (oddsMakerRequest.UseExitTimeFutureClose) // At Close XXX Days From Now
				days = oddsMakerRequest.ExitTimeCloseDays;
			return days;
		}

		/// <summary>
		/// Closing the main form ends the application. Only counts are compared, not which
		/// strategies have finished.
		/// </summary>
		private void QuitIfComplete()
		{
			if (_started.Count == _completed.Count)
				Close();
		}

		/// <summary>
		/// Runs on the UI thread. It records each strategy's latest percent by name, with a SUMMARY
		/// node counting as 100. Only positive values trigger UpdateStatus.
		/// </summary>
		private void oddsMaker_OddsMakerProgressXml(XmlNode progress, OddsMaker sender)
		{
			this.InvokeIfRequired(() =>
			{
				if (_oddsMakers.ContainsKey(sender))
				{
					OddsMakerStrategy strategy = _oddsMakers[sender];
					var percentComplete = Property(progress, "PERCENT_COMPLETE", 0.0);
					if (progress.LocalName == "SUMMARY")
						percentComplete = 100.0;

					// Sets the field on a local copy only. The dictionary below is what
					// UpdateStatus reads.
					strategy.PercentComplete = percentComplete;
					if (!_strategyPercentComplete.ContainsKey(strategy.Name))
						_strategyPercentComplete.Add(strategy.Name, percentComplete);
					_strategyPercentComplete[strategy.Name] = percentComplete;
					if (percentComplete > 0)
						UpdateStatus();
				}
			});
		}

		/// <summary>
		/// Overall progress is the sum of per-strategy percents divided by the number of strategies
		/// times 100, with finished strategies counted as 100. Strategies with no progress yet
		/// count as 0, because the divisor uses the full list. For example, 4 strategies at 100,
		/// 50, 0 and none give 150/400*100 = 37.5.
		/// </summary>
		private void UpdateStatus()
		{
			int numStrategies = _oddsMakerStrategies.Count;
			var totalPercentComplete = 0.0;
			var strategyPercentComplete = "";
			var comma = "";
			var percentDebugString = "";
			foreach (var key in _strategyPercentComplete.Keys)
			{
				double p = _strategyPercentComplete[key];
				if (_completed.Contains(key))
					p = 100;
				if (p > 0)
				{
					totalPercentComplete += p;
					percentDebugString += comma + key + "=" + p;
				}

				strategyPercentComplete += comma + key + "=" + p;
				comma = ",";
			}

			double percentComplete = (totalPercentComplete / (numStrategies * 100)) * 100;
			// A drop means an entry went down since the last call. Both the new and previous
			// breakdowns are logged so they can be compared.
			if (percentComplete < _lastPercentComplete)
			{
				LogMessage("Percent complete dropped from " + _lastPercentComplete + " to " + percentComplete +
				           ", percentCompleteSum=" + totalPercentComplete + ", numstrategies=" + numStrategies + ".");
				LogMessage("percentDebugString now: " +
				           percentDebugString);
				LogMessage("percentDebugString was: " + _lastStrategyPercentDebug);
				LogMessage("strategyPercentComplete now: " +
				           strategyPercentComplete);
				LogMessage("strategyPercentCompleteLast: " + _lastStrategyPercentComplete);
			}

			// Relies on StartOddsMaker having set the start time. The estimate scales elapsed time
			// by the percent: 60,000 ms at 25 percent gives 240,000 ms in total, so 180,000 ms
			// (180 s) remain.
			TimeSpan diff = DateTime.Now - _oddsMakerStartTime.Value;
			var timeTaken = diff.TotalMilliseconds;

			var totalMs = timeTaken * 100 / percentComplete;
			var extraMs = totalMs - timeTaken;
			var secondsTillFinish = (int)(extraMs / 1000);
			DateTime finishTime = DateTime.Now.AddMilliseconds(extraMs);
			_lastStrategyPercentComplete = strategyPercentComplete;
			_lastPercentComplete = percentComplete;
			_lastStrategyPercentDebug = percentDebugString;
			System.Diagnostics.Debug.WriteLine("Percent complete: " + percentComplete +
			                                   ", percentCompleteSum: " + totalPercentComplete +
			                                   ", numStrategies: " + numStrategies +
			                                   ", strategyPercentComplete: " + strategyPercentComplete);
			this.InvokeIfRequired(() =>
			{
				labelStatus.Text = "Started: " + percentComplete.ToString("N1") +
				                   "% complete (" + numStrategies + ") " +
				                   "Finish time: " + finishTime.ToString("hh:mm:ss") +
				                   " (" + secondsTillFinish + " sec from now)";
				progressBar1.Minimum = 0;
				progressBar1.Maximum = 100;
				// The cast truncates, so 37.5 shows as 37.
				progressBar1.Value = (int)percentComplete;
			});

			ReportStatus(percentComplete, finishTime, numStrategies);
			// Re-enables Start only at exactly 100.
			if (percentComplete == 100)
			{
				this.InvokeIfRequired(() => { buttonStart.Enabled = true; });
			}
		}

		/// <summary>
		/// Sends the status to the configured URL as query parameters of a GET. The fields are the
		/// percent, Unix start and finish times, strategy counts, host, output folder, stage, and
		/// working or complete.
		/// </summary>
		private void ReportStatus(double percentComplete, DateTime finishTime, int numStrategies)
		{
			int strategiesComplete = _completed.Count;
			// This does a couple things. First, it makes sure we don't send a bunch of requests constantly.
			// It lets 15 seconds between calls unless we are at 100%. Additionally, we want to send a 100% call
			// once, so we set a flag at that point to not keep sending more.
			bool needToSend = ((percentComplete == 100.0) && (_reportedCompletion == false)) ||
			                  (_lastReportedStatus == null ||
			                   (DateTime.Now - _lastReportedStatus.Value).TotalSeconds >
			                   _minReportStatusFrequencySeconds);
			if (needToSend)
			{
				var hostname = System.Environment.MachineName;
				var status = "working";
				if (percentComplete == 100)
					status = "complete";
				// Only the last folder name is sent. For example, an output directory
				// C:\runs\batch7 is sent as batch7.
				var directoryInfo = new DirectoryInfo(_outputDirectory);
				var folderName = directoryInfo.Name;
				var trUrl = _reportStatusUrl + "?password=" + _reportStatusPassword + "&percent_complete=" +
				            percentComplete + "&start_time=" +
				            ServerFormats.ToTimeT(_oddsMakerStartTime) + "&finish_time=" +
				            ServerFormats.ToTimeT(finishTime) + "&num_strategies=" + numStrategies +
				            "&hostname=" + hostname + "&output_dir=" + folderName + "&stage=" + _stage +
				            "&strategies_complete=" + strategiesComplete + "&status=" + status;
				using (var webClient = new WebClient())
				{
					try
					{
						var response = webClient.DownloadString(trUrl);
						// The time advances only after a successful call, so a failed report is
						// retried on the next update. Completion is marked sent the same way.
						_lastReportedStatus = DateTime.Now;
						if (percentComplete == 100) _reportedCompletion = true;
					}
					catch (WebException ex)
					{
						LogMessage("Couldn't report status: " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Returns 0 when _usingDate is the latest trading date or later. Otherwise
		/// Utils.BusinessDaysUntil counts the days from the latest trading date to _usingDate,
		/// which moves an OOS test back to that day.
		/// </summary>
		private int GetSkipDays()
		{
			DateTime now = GetLatestTradingDate(DateTime.Now);
			if (now.ToString("yyyyMMdd") == _usingDate.ToString("yyyyMMdd") || now < _usingDate)
				return 0;

			return Utils.BusinessDaysUntil(now, _usingDate, null);
		}

		/// <summary>
		/// Translates a stored memento into a live request. Each block maps one group of settings,
		/// and when several exit types are enabled the first in the order timeout, time of day,
		/// future open, future close wins.
		/// </summary>
		private OddsMakerRequest GetOddsMakerRequest(OddsMakerConfiguration.OddsMakerConfigMemento request, string config)
		{
			OddsMakerRequest ret = new OddsMakerRequest();
			ret.SuccessDirectionUp = request.Long;
			ret.EntryCondition = config;
			// Pre-optimized runs keep each alert's own test length. All other runs use the
			// server's default day count from _generalInfo.
			if (_doingOddsMakerPreOptimized)
				ret.DaysOfTest = request.DaysOfTest;
			else
				ret.DaysOfTest = _generalInfo.GetOddsMakerDays();
			ret.SkipDays = 0;
			if (_oddsMakerOutOfSampleBase || _oddsMakerOutOfSampleOptimal)
			{
				// Out-of-sample runs test a single day, moved back by the skip days.
				ret.DaysOfTest = 1;
				ret.SkipDays = GetSkipDays();
			}

			ret.ColumnConfig = OddsMakerColumnConfiguration.SameAsInCriteria;
			// Set up start time
			ret.EntryTimeEnd = (request.EntryHoursEnd * 60) + request.EntryMinutesEnd;
			// Times are minutes since midnight, so 9:45 becomes 585.
			ret.EntryTimeStart = (request.EntryHoursStart * 60) +
			                     request.EntryMinutesStart;
			// Always Nasdaq, whatever the memento holds.
			ret.Location = SelectedLocation.Nasdaq;
			// Profit target
			if (request.UseProfitTarget)
				if (request.ProfitTarget != null)
					ret.ProfitTarget = request.ProfitTarget;
				else
					ret.ProfitTarget = 1.0;
			else
				ret.ProfitTarget = null;
			if (request.UseStopLoss)
				if (request.StopLoss != null)
					ret.StopLoss = request.StopLoss;
				else
					ret.StopLoss = 1.0;
			else
				ret.StopLoss = null;
			ret.StopLossWiggle = request.UseWiggle;
			if (request.UsePercent)
			{
				ret.SuccessTypePercent = true;
				// Both branches use a minimum move of .01. Only the percent branch sets
				// SuccessTypePercent.
				ret.SuccessMinMove = .01;
			}
			else
				ret.SuccessMinMove = .01;

			if (request.UseExitTimeMinutesAfter)
			{
				ret.TimeoutType = TimeoutType.Timeout;
				ret.TimeoutMinutes = request.ExitTimeMinutesAfter;
			}
			else if (request.UseExitAtTimeOfDay)
			{
				ret.TimeoutType = TimeoutType.BeforeClose;
				ret.BeforeCloseMinutes = request.ExitTimeMinutesBefore;
			}
			else if (request.UseExitTimeFutureOpen)
			{
				ret.TimeoutType = TimeoutType.AtOpen;
				ret.AtOpenDays = request.ExitTimeOpenDays;
			}
			else if (request.UseExitTimeFutureClose)
			{
				ret.TimeoutType = TimeoutType.AtClose;
				ret.AtCloseDays = request.ExitTimeCloseDays;
			}
			else
			{
				// this covers the let the trend decide TimeoutType, if it is not enabled.
				ret.TimeoutType = TimeoutType.Timeout;
				ret.TimeoutMinutes = request.ExitTimeMinutesAfter;
			}

			ret.XmlMode = true;
			ret.ExitConditionAlert = request.ExitCondition;
			if (request.UseExitCondPercent)
			{
				// A trailing value that is enabled but missing falls back to 0.5, both for percent
				// and for bar-based exits.
				if (request.ExitCondPercent != null)
					ret.ExitConditionTrailingStop = (double)request.ExitCondPercent;
				else
					ret.ExitConditionTrailingStop = 0.5;
				ret.ExitConditionType = ExitConditionType.TrailingStop;
			}
			else if (request.UseExitCondBars)
			{
				if (request.ExitCondBars != null)
					ret.ExitConditionTrailingStop = (double)request.ExitCondBars;
				else
					ret.ExitConditionTrailingStop = 0.5;
				ret.ExitConditionType = ExitConditionType.TrailingStop2;
			}
			else if (request.UseExitCondAnotherAlert)
				ret.ExitConditionType = ExitConditionType.Alert;
			else
				ret.ExitConditionType = ExitConditionType.None;
			// Needed so the run raises OddsMakerCSV with its results.
			ret.RequestCsvFile = true;
			return ret;
		}

		/// <summary>
		/// Extracts the strategies from the multi-strategy windows of a layout and requests the columns of each one.
		/// </summary>
		/// <param name="layout">The XML layout containing a full entry condition as well as entry and exit parameters for each strategy.</param>
		/// <returns>A list of OddsMakerStrategy objects representing everything needed to start an oddsmaker.</returns>
		private List<OddsMakerStrategy> GetOddsMakerRequests(XmlDocument layout)
		{
			var ret = new List<OddsMakerStrategy>();

			try
			{
				// Only children whose FORM_TYPE is MULTI_STRATEGY_WINDOW are read. Every other
				// window in the layout is ignored.
				foreach (XmlNode node in Node(layout, "LAYOUT").ChildNodes)
				{
					if (Property(node, "FORM_TYPE", "") == "MULTI_STRATEGY_WINDOW")
					{
						var strategies = Node(node, "STRATEGIES");
						foreach (XmlNode strategy in strategies.ChildNodes)
						{
							var request = ConvertXmlToRequest(strategy);

							OddsMakerStrategy personalStrategy = default(OddsMakerStrategy);
							personalStrategy.OddsMakerRequest = request;
							personalStrategy.Name = ScrubStrategyName(Property(strategy, "NAME", ""));
							var config = ScrubConfig(Property(strategy, "CONFIG", ""));
							personalStrategy.Config = config;
							// From stage 2 on, a base strategy whose name is in the previous
							// stage's file runs that stage's optimized config instead.
							if (_stage > 1)
								if (_previousStageOptimizedStrategies.ContainsKey(personalStrategy.Name))
								{
									LogMessage("[GetOddsMakerRequests] Stage " + _stage + " for strategy " +
									           personalStrategy.Name + " changed from " + personalStrategy.Config +
									           " to " + _previousStageOptimizedStrategies[personalStrategy.Name]);
									personalStrategy.Config = _previousStageOptimizedStrategies[personalStrategy.Name];
								}

							// In oosopt mode the optimized config, matched by base name, replaces
							// the base config.
							if (_oddsMakerOutOfSampleOptimal)
								if (_optimizedStrategies.ContainsKey(personalStrategy.Name))
									personalStrategy.Config = _optimizedStrategies[personalStrategy.Name].Config;
							// Strategies with no name, a blank config, or a config already taken
							// are skipped, so the first strategy with a given config wins.
							// Registering the config before LoadAllColumns lets OnLoaded find it
							// when the columns arrive.
							if (personalStrategy.Name != "" && !_configToOddsMakerStrategy.ContainsKey(personalStrategy.Config) && personalStrategy.Config != "")
							{
								_configToOddsMakerStrategy.Add(personalStrategy.Config, personalStrategy);
								LoadAllColumns(personalStrategy.Config);
								ret.Add(personalStrategy);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.InvokeIfRequired(() =>
				{
					listBoxMessages.Items.Add("Exception in GetOddsMakerRequests: " + ex.StackTrace);
				});
			}

			// Runs even after an exception, writing whatever strategies were collected up to that
			// point.
			WriteBaseStrategyFile(ret);
			return ret;
		}

		/// <summary>
		/// Writes base_strategies.&lt;trading date&gt;.csv with BaseName,Collab rows. Nothing is
		/// written for an empty list, so any earlier file for that date stays.
		/// </summary>
		private void WriteBaseStrategyFile(List<OddsMakerStrategy> strategies)
		{
			try
			{
				if (strategies.Count > 0)
				{
					string baseStrategyOutputCsv = _outputDirectory + @"\base_strategies." +
					                               GetLatestTradingDate().ToString("yyyyMMdd") + ".csv";
					string text = "BaseName,Collab" + "\n";
					foreach (OddsMakerStrategy strategy in strategies)
					{
						text = text + strategy.Name + "," + strategy.Config + "\n";
					}

					System.IO.File.WriteAllText(baseStrategyOutputCsv, text);
				}
			}
			catch (Exception ex)
			{
				LogMessage("[Exception] WriteBaseStrategyFile: " + ex.Message + " st=" + ex.StackTrace);
			}
		}

		private OddsMakerConfiguration.OddsMakerConfigMemento ConvertXmlToRequest(XmlNode xml)
		{
			var ret = new OddsMakerConfiguration.OddsMakerConfigMemento();
			ret.Load(xml);
			return ret;
		}

		/// <summary>
		/// Reads the config file next to the executable. If it is missing or unreadable the method
		/// returns early, leaving _connectionMaster null and _outputDirectory at ".". Otherwise it
		/// sets up the login, paths and status-report settings, builds the connection, and writes
		/// the cloud-link files.
		/// </summary>
		private void LoadConfiguration()
		{
			var myPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			var myDirectory = Path.GetDirectoryName(myPath);
			var configPath = myDirectory + @"\" + _mainConfigFile;
			if (File.Exists(configPath))
			{
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(configPath);
					// Only the root element is kept, and the later Node lookups search its
					// children.
					var children = Node(doc, 0);
					if (children != null)
						_config.Add(children);
				}
				catch
				{
					return;
				}
			}
			else
			{
				return;
			}

			_connectionMaster = new ConnectionMaster();
			// Each setting is an element with a VALUE attribute. Defaults apply when the element
			// or attribute is missing.
			_connectionMaster.LoginManager.VendorId = Property(Node(_config, "APP_NAME"), "VALUE", "");
			_connectionMaster.LoginManager.Username = Property(Node(_config, "USERNAME"), "VALUE", "");
			_connectionMaster.LoginManager.Password = Property(Node(_config, "PASSWORD"), "VALUE", "");
			_outputDirectory = Property(Node(_config, "OUTPUT_DIRECTORY"), "VALUE", ".");
			_reportStatusUrl = Property(Node(_config, "REPORT_STATUS_URL"), "VALUE",
				"https://www.scanhost.example/ajax/report_om_status.php");
			_reportStatusUsername =
				Property(Node(_config, "REPORT_STATUS_USERNAME"), "VALUE", "status_reporter");
			_reportStatusPassword = Property(Node(_config, "REPORT_STATUS_PASSWORD"), "VALUE",
				"YOUR_REPORT_STATUS_PASSWORD");
			_preOptimizedStrategiesFile = Property(Node(_config, "PRE_OPTIMIZED_STRATEGIES_FILE"), "VALUE",
				@".\pre-optimized-strategies.txt");
			ConnectionHelper connectionHelper = new ConnectionHelper(_config);
			_connectionMaster.ConnectionBase.ConnectionFactory = connectionHelper.FindSavedConnection(_config);
			this.tickPanel1.InitializeConnection(_connectionMaster);

			GuiEnvironment.Add("", _connectionMaster);

			// Used to get the days back count for OM
			_generalInfo = GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager);
			// Runs on every start, so the dated link file always exists for the OOS modes to read
			// later.
			WriteBaseCloudLinkFile();
		}

		/// <summary>
		/// Writes the chosen base link twice: once to basecloudlink.txt and once to a copy dated by
		/// trading date. GetCloudLinkForDate reads the dated copy back. Both are written even when
		/// the link is empty.
		/// </summary>
		private void WriteBaseCloudLinkFile()
		{
			var cloudLink = GetBaseStrategyCloudLink();

			var cloudLinkFile = _outputDirectory + @"\basecloudlink.txt";
			System.IO.File.WriteAllText(cloudLinkFile, cloudLink);
			var cloudLinkFileDated = _outputDirectory + @"\basecloudlink." +
			                         GetLatestTradingDate().ToString("yyyyMMdd") + ".txt";
			System.IO.File.WriteAllText(cloudLinkFileDated, cloudLink);
		}

		private string GetBaseStrategyCloudLink()
		{
			// The command-line link wins only if it passes the length check. Otherwise the link
			// comes from the file named in the config.
			if (_options.CloudLink != "" && LooksLikeCloudLink(_options.CloudLink))
				return _options.CloudLink;
			else
			{
				// Get the base strategies cloud link
				var baseStrategiesCloudLinkFile =
					Property(Node(_config, "BASE_STRATEGIES_CLOUD_LINK_FILE"), "VALUE", "");
				var cloudLink = "";
				if (File.Exists(baseStrategiesCloudLinkFile))
				{
					cloudLink = System.IO.File.ReadAllText(baseStrategiesCloudLinkFile);
					// Only CRLF pairs are removed. For example, "abc\r\n" becomes "abc", but a
					// lone "\n" would stay.
					cloudLink = cloudLink.Replace("\r\n", string.Empty);
				}

				return cloudLink;
			}
		}

		private bool LooksLikeCloudLink(string value)
		{
			// Only the length is checked, nothing about the characters.
			return value.Length == 32;
		}

		/// <summary>
		/// Marks the config as pending, then asks the server for its alert settings. OnLoaded
		/// receives the result. A config already pending makes Add throw; the exception is logged
		/// and no second request is sent.
		/// </summary>
		private void LoadAllColumns(string config)
		{
			try
			{
				config = ScrubConfig(config);
				_receivedColumns.Add(config, false);
				var confWindowManager = new ConfigurationWindowManager();
				confWindowManager.LoadFromServer(_connectionMaster,
					ConfigurationType.AlertGeneratorSettings, OnLoaded, config,
					null, true);
			}
			catch (Exception ex)
			{
				LogMessage("[Exception] LoadAllColumns: " + ex.Message + " st=" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Looks up the strategy by the settings string the server returns, which must equal the
		/// scrubbed key used in LoadAllColumns. It rebuilds the columns in filter order, stores the
		/// expanded config, and marks the config received. The last config to arrive starts the
		/// OddsMaker runs.
		/// </summary>
		private void OnLoaded(ConfigurationWindowManager configWindowManager)
		{
			// generate oddsmaker config
			try
			{
				var currentConfigString = configWindowManager.CurrentSettingsString;
				LogMessage("[OnLoaded] Starting OnLoaded callback with config: " +
				           currentConfigString);
				if (!_configToOddsMakerStrategy.ContainsKey(currentConfigString))
				{
					LogMessage("Couldn't lookup config: " + currentConfigString);
					return;
				}

				OddsMakerStrategy strategy = _configToOddsMakerStrategy[currentConfigString];
				AlertStrategy alertStrategy = configWindowManager.CurrentSettings as AlertStrategy;

				if (alertStrategy != null)
				{
					// The columns are replaced by every filter in order, so the entry condition
					// asks for all filter values as columns.
					alertStrategy.Columns.Clear();
					foreach (var filter in configWindowManager.FiltersInOrder)
					{
						alertStrategy.Columns.Add(filter);
					}

					var entryCondition = alertStrategy.MakeConfigString();
					// Add throws if this config was already stored. The outer catch logs it, and
					// the received flag is not set on that pass.
					_configToColumnConfig.Add(currentConfigString, entryCondition);

					if (_receivedColumns.ContainsKey(currentConfigString))
						_receivedColumns[currentConfigString] = true;
					var loadedAll = true;
					var totalLoaded = 0;
					List<string> outstanding = new List<string>();
					foreach (var column in _receivedColumns.Keys)
					{
						if (_receivedColumns[column] == false)
						{
							outstanding.Add(column);
							loadedAll = false;
						}
						else
						{
							totalLoaded++;
						}
					}

					if (loadedAll)
					{
						// Upload mode also requests columns, but starts nothing here.
						if (_doingOddsmaker || _doingOddsMakerPreOptimized) StartOddsMaker();
					}
					else
					{
						var outstandingNames = "";
						var comma = "";
						foreach (var column in outstanding)
						{
							var windowName = GuiEnvironment.GetWindowName(column);
							outstandingNames = outstandingNames + comma + windowName + " (" + column + ")";
							comma = ", ";
						}

						LogMessage("Not all columns received yet.  Received " + totalLoaded + " of " +
						           _receivedColumns.Keys.Count + " so far.  Unreceived: " +
						           outstandingNames);
					}
				}
				else
					LogMessage("null alert strategy: " + configWindowManager.CurrentSettingsString);
			}
			catch (Exception ex)
			{
				LogMessage("[Exception] OnLoaded " + ex.Message + ", st=" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Sets OddsMaker mode before loading, because LoadImportCommandResponse reads the flag
		/// when the response arrives.
		/// </summary>
		private void buttonStart_Click(object sender, EventArgs e)
		{
			_doingOddsmaker = true;
			LoadStrategies();
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Loads the optimized list first, so the restored MultiStrategy window can be rewritten
		/// when the layout comes back.
		/// </summary>
		private void buttonUpload_Click(object sender, EventArgs e)
		{
			_doingOddsmaker = false;
			GetOptimizedStrategies();
			UploadStrategies();
		}

		/// <summary>
		/// Fills _optimizedStrategies from the latest optimal_strategies file. Rows need a
		/// non-blank Collab, only the first row per base name is kept, and the metric columns are
		/// optional.
		/// </summary>
		private void GetOptimizedStrategies()
		{
			var optimizedStrategiesCsv = GetLatestOptimizedFile();
			LogMessage("[GetOptimizedStrategies] File: " + optimizedStrategiesCsv);

			if (optimizedStrategiesCsv != "")
			{
				if (File.Exists(optimizedStrategiesCsv))
				{
					try
					{
						_optimizedStrategies.Clear();
						// [start]-------------- Load optimal_strategies csv
						var csv = System.IO.File.ReadAllText(optimizedStrategiesCsv);
						TextReader tr = new StringReader(csv);
						CsvReader cr = new CsvReader(tr, true);
						cr.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
						string[] headers = cr.GetFieldHeaders();

						while (cr.ReadNextRecord())
						{
							var optimalFound = cr["OptimalFound"] == "1";
							var baseName = cr["Base"];
							var config = cr["Collab"];
							var source = cr["Source"];
							if (config != "")
							{
								OptimizedStrategy optimizedStrategy = default(OptimizedStrategy);
								optimizedStrategy.BaseName = baseName;
								optimizedStrategy.Config = ScrubConfig(config);
								optimizedStrategy.OptimalFound = optimalFound;
								optimizedStrategy.Source = source;
								// Missing columns and failed parses both leave 0. For example, an
								// ISWR of "n/a" becomes 0.0, which then fails the rules.
								if (headers.Contains("ISWR"))
								{
									var iswr = 0.0;
									Double.TryParse(cr["ISWR"], out iswr);
									optimizedStrategy.InSampleWinRate = iswr;
								}

								if (headers.Contains("ISPF"))
								{
									var ispf = 0.0;
									Double.TryParse(cr["ISPF"], out ispf);
									optimizedStrategy.InSampleProfitFactor = ispf;
								}

								if (headers.Contains("OOSWR"))
								{
									var ooswr = 0.0;
									Double.TryParse(cr["OOSWR"], out ooswr);
									optimizedStrategy.OutOfSampleWinRate = ooswr;
								}

								if (headers.Contains("OOSPF"))
								{
									var oospf = 0.0;
									Double.TryParse(cr["OOSPF"], out oospf);
									optimizedStrategy.OutOfSampleProfitFactor = oospf;
								}

								if (headers.Contains("TotalTradeCount"))
								{
									var tradeCount = 0;
									Int32.TryParse(cr["TotalTradeCount"], out tradeCount);
									optimizedStrategy.TradeCount = tradeCount;
								}

								if (headers.Contains("MaxTradesPerDay"))
								{
									var tradesPerDay = 0;
									Int32.TryParse(cr["MaxTradesPerDay"], out tradesPerDay);
									optimizedStrategy.MaxTradesPerDay = tradesPerDay;
								}

								if (headers.Contains("SystemScore"))
								{
									var systemScore = 0.0;
									Double.TryParse(cr["SystemScore"], out systemScore);
									optimizedStrategy.SystemScore = systemScore;
								}

								if (!_optimizedStrategies.ContainsKey(baseName))
								{
									LogMessage(
										"[GetOptimizedStrategies] Adding strategy to optimized strategy list: " +
										baseName);
									_optimizedStrategies.Add(baseName, optimizedStrategy);
								}
								else
								{
									LogMessage(
										"[GetOptimizedStrategies] Not adding strategy to optimized strategy list: " +
										baseName);
								}
							}
							else
							{
								LogMessage(
									"[GetOptimizedStrategies] Found blank config for strategy " + baseName);
							}
						}

						// [end]-------------- Load optimal_strategies csv
						LogMessage("[GetOptimizedStrategies] Loaded _optimizedStrategies with " +
						           _optimizedStrategies.Count + " strategies.");
					}
					catch (Exception ex)
					{
						LogMessage("[GetOptimizedStrategies] Tried to load " + optimizedStrategiesCsv +
						           " but got exception: msg=" + ex.Message + ", st=" + ex.StackTrace);
					}
				}
				else
				{
					LogMessage("[GetOptimizedStrategies] Tried to load " + optimizedStrategiesCsv +
					           " but it doesn\'t exist.");
				}
			}
			else
			{
				LogMessage("[GetOptimizedStrategies] Didn\'t find latest optimized file");
			}
		}

		/// <summary>
		/// Stage-only version of GetOptimizedStrategies. It keeps just base name to scrubbed
		/// config, for rows with a non-blank Collab, first row per name. There is no try block, so
		/// a read failure reaches the constructor's catch.
		/// </summary>
		private void LoadStageOneOptimizedStrategies()
		{
			var optimizedStrategiesCsv = GetLatestOptimizedFile();
			LogMessage("[GetOptimizedStrategies] File: " + optimizedStrategiesCsv);

			if (optimizedStrategiesCsv != "")
			{
				_optimizedStrategies.Clear();
				// [start]-------------- Load optimal_strategies csv
				var csv = System.IO.File.ReadAllText(optimizedStrategiesCsv);
				TextReader tr = new StringReader(csv);
				CsvReader cr = new CsvReader(tr, true);
				cr.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
				string[] headers = cr.GetFieldHeaders();

				while (cr.ReadNextRecord())
				{
					var optimalFound = cr["OptimalFound"] == "1";
					var baseName = cr["Base"];
					var config = cr["Collab"];
					if (config != "")
					{
						config = ScrubConfig(cr["Collab"]);
						var source = cr["Source"];
						if (!_previousStageOptimizedStrategies.ContainsKey(baseName))
						{
							LogMessage("[GetOptimizedStrategies] Stage " + _stage +
							           " Adding strategy to stage one optimized strategy list: " +
							           baseName + ": " + config);
							_previousStageOptimizedStrategies.Add(baseName, config);
						}
						else
						{
							LogMessage(
								"[GetOptimizedStrategies] Not adding strategy to optimized strategy list: " +
								baseName);
						}
					}
					else
					{
						LogMessage("[GetOptimizedStrategies] Found blank config for strategy " + baseName);
					}
				}

				// [end]-------------- Load optimal_strategies csv
			}
		}

		/// <summary>
		/// Acts only after FormRestored has seen a MultiStrategy window. It then swaps the
		/// strategies for the qualifying optimized ones and saves the window and each strategy to
		/// the cloud.
		/// </summary>
		void MultiStrategyFormRestored(MultiStrategy multiStrategy)
		{
			if (multiStrategy != null && _layoutRestoreFlag)
			{
				LogMessage("[MultiStrategyFormRestored] form was MultiStrategy window.");
				UpdateMultiStrategy(multiStrategy);
				DoSaveToCloud(multiStrategy);
			}
			else
				LogMessage("[MultiStrategyFormRestored] form was not the MultiStrategy window.");
		}

		/// <summary>
		/// Called for every restored window. A MultiStrategy window sets the flag used by
		/// MultiStrategyFormRestored. An alert listed in the pre-optimized file is turned into a
		/// strategy and its columns are requested. Once every pending alert has been restored, the
		/// pre-optimized mode uploads.
		/// </summary>
		void FormRestored(Form form, object parent)
		{
			try
			{
				MultiStrategy multiStrategy = form as MultiStrategy;
				LogMessage("[FormRestored] form was restored.  Checking to see if it was a MultiStrategy window.");
				if (multiStrategy != null)
				{
					LogMessage("[FormRestored] form was MultiStrategy window.");
					_layoutRestoreFlag = true;
				}

				AlertForm alertForm = form as AlertForm;
				if (alertForm != null)
				{
					var alertConfig = ScrubConfig(alertForm.GetConfigString());
					LogMessage("[FormRestored] form was Alert window: " + alertConfig);
					// Only alerts named in the pre-optimized file count. The strategy takes its
					// settings from the window, and LoadAllColumns later leads OnLoaded to start
					// OddsMaker in the pre-optimized OddsMaker mode.
					if (_finishedLoadingFromCloud.ContainsKey(alertConfig))
					{
						_finishedLoadingFromCloud[alertConfig] = true;
						_preOptimizedAlertForms.Add(alertForm);
						OddsMakerStrategy oms = default(OddsMakerStrategy);
						oms.Config = alertConfig;
						// Indexing the dictionary throws if the config is missing, but the
						// ContainsKey check above guarantees both dictionaries were filled from
						// the same row.
						oms.Name = _preOptimizedBaseNames[alertConfig];
						oms.OddsMakerRequest = alertForm.GetOddsMakerSettings();
						_oddsMakerStrategies.Add(oms);
						_configToOddsMakerStrategy.Add(oms.Config, oms);
						LoadAllColumns(alertConfig);
					}
				}

				if (_loadingPreOptimized)
				{
					int totalPreOptimized = _finishedLoadingFromCloud.Keys.Count;
					LogMessage(
						"[FormRestored] Loading pre-optimized was set so checking if we are waiting on any more.  Total: " +
						totalPreOptimized);
					if (totalPreOptimized > 0)
					{
						int loaded = _finishedLoadingFromCloud.Where(x => x.Value).Count();
						LogMessage(
							"[FormRestored] Loading pre-optimized was set so checking if we are waiting on any more.  Total: " +
							totalPreOptimized);
						// Counts restored configs against all pending ones. Repeated restores of
						// the same config do not raise the count.
						if (loaded >= totalPreOptimized)
						{
							LogMessage("[FormRestored] Done waiting for cloud links (" + loaded + " of " +
							           totalPreOptimized + ")");
							_loadingPreOptimized = false;
							// The pre_optimized mode uploads now. The pre-optimized OddsMaker mode
							// instead waits for OnLoaded to start the runs.
							if (!_doingOddsMakerPreOptimized)
							{
								UploadStrategies();
							}
						}
						else
						{
							LogMessage("Loaded " + loaded + " of " + totalPreOptimized +
							           " total pre-optimized strategies.");
						}
					}
				}
				else
				{
					LogMessage("[FormRestored] Not loading pre-optimized.");
				}
			}
			catch (Exception ex)
			{
				LogMessage("[FormRestored] Exception " + ex.Message + " st=" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Sends the whole MultiStrategy layout to the cloud; Response writes its code. Then, for
		/// each strategy, it opens a temporary alert window, adds its layout to a combined
		/// STRATEGIES document, and saves it to the cloud separately. Pre-optimized alerts go into
		/// the combined document only, and the document is written to strategy_layout.xml.
		/// </summary>
		void DoSaveToCloud(MultiStrategy multiStrategy)
		{
			try
			{
				var tradingDateString = GetLatestTradingDate()
					.ToString("yyyy-MM-dd");
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<LAYOUT></LAYOUT>");
				XmlNode save = Node(doc, "LAYOUT");
				multiStrategy.SaveLayout(save);

				var m = TalkWithServer.CreateMessage(
					"command", "save_to_cloud",
					"layout", save.OuterXml,
					"icon", "MULTI_STRATEGY",
					"window_count", 1,
					"clear_previous_layout", 0,
					"short_description", "Optimized Strategy Set " + tradingDateString,
					"long_description", "Optimized strategies AutoOptimizer");
				LogMessage("[DoSaveToCloud(MS)] Saving multistrategy to cloud");
				_connectionMaster.SendManager.SendMessage(m, Response, false, null, null);
				// Set before the alert saves, so the first alert response starts a fresh CSV.
				_cloudAlertsStarted = true;
				XmlDocument strategiesDoc = new XmlDocument();
				strategiesDoc.LoadXml("<STRATEGIES></STRATEGIES>");
				XmlNode strategiesContainer = Node(strategiesDoc, "STRATEGIES");
				LogMessage("[DoSaveToCloud(MS)] Going to save strategies in MS to cloud: " +
				           multiStrategy.MultiStrategyConfiguration.Strategies.Count);

				foreach (var strat in multiStrategy.MultiStrategyConfiguration.Strategies)
				{
					AlertForm alert = new AlertForm(_connectionMaster, strat.Config);
					alert.SetOddsMakerSettings(strat._userOddsSettings);
					alert.Show();
					XmlNode singleSave = NewNode(strategiesContainer, "STRATEGY");
					alert.SaveLayout(singleSave);
					LogMessage("Going to SaveToCloud for alertForm: " + strat.Name + ": " + strat.Config);
					// Each call records the form in _savingToCloud. The command-line close waits
					// for a response to every recorded form.
					DoSaveToCloud(alert);
					alert.Close();
				}

				if (_preOptimizedAlertForms.Count > 0)
				{
					foreach (var pAlert in _preOptimizedAlertForms)
					{
						XmlNode singleSave = NewNode(strategiesContainer, "STRATEGY");
						pAlert.SaveLayout(singleSave);
					}
				}

				string strategyLayoutFile = _outputDirectory + @"\strategy_layout.xml";
				strategiesDoc.Save(strategyLayoutFile);
				LogMessage("[DoSaveToCloud(MS)] Exiting function.");
			}
			catch (Exception ex)
			{
				LogMessage("[DoSaveToCloud(MS)] Exception " + ex.Message + " st=" + ex.StackTrace);
			}
		}

		/// <summary>
		/// A null body is ignored, so no code file is written for that save.
		/// </summary>
		private void Response(byte[] body, object clientId)
		{
			if (body != null)
			{
				this.InvokeIfRequired(() => { Response(body); });
			}
		}

		/// <summary>
		/// Writes the CODE attribute of the response's first element to
		/// optimize_code.&lt;yyyy-MM-dd&gt;.txt. This name uses dashes, unlike the yyyyMMdd files.
		/// </summary>
		void Response(byte[] body)
		{
			XmlDocument xmlDoc = Get(body);
			var code = Property(Node(xmlDoc, 0), "CODE", (string)null);
			LogMessage("Code for optimized strategy set: " + code);
			var tradingDateString = GetLatestTradingDate()
				.ToString("yyyy-MM-dd");
			System.IO.File.WriteAllText(_outputDirectory + @"\optimize_code." + tradingDateString + ".txt",
				code);
			LogMessage("Done with response for save to cloud MS.");
		}

		/// <summary>
		/// Saves one alert window's layout to the cloud. The form itself is the client id, so
		/// ResponseAlertCloud knows which window the code belongs to.
		/// </summary>
		void DoSaveToCloud(AlertForm alertForm)
		{
			try
			{
				var tradingDateString = GetLatestTradingDate()
					.ToString("yyyy-MM-dd");
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<LAYOUT></LAYOUT>");
				XmlNode save = Node(doc, "LAYOUT");
				alertForm.SaveLayout(save);
				if (!_savingToCloud.Contains(alertForm))
					_savingToCloud.Add(alertForm);

				var m = TalkWithServer.CreateMessage(
					"command", "save_to_cloud",
					"layout", save.OuterXml,
					"icon", "ALERTS",
					"window_count", 1,
					"clear_previous_layout", 0,
					"short_description", "Optimized " + tradingDateString + " " + alertForm.GetWindowName(),
					"long_description", "Optimized " + tradingDateString + " " + alertForm.GetWindowName());
				LogMessage("[DoSaveToCloud(Alert)] Saving alert to cloud " + save.OuterXml);
				_connectionMaster.SendManager.SendMessage(m, ResponseAlertCloud, false, alertForm, null);
			}
			catch (Exception ex)
			{
				LogMessage("DoSaveToCloud (Alert): exception " + ex.StackTrace);
			}
		}

		/// <summary>
		/// The server callback parses the body and hands the work to the UI thread with the form.
		/// If the body is null the form is never counted as received, so FinishedAlertClouds stays
		/// false.
		/// </summary>
		void ResponseAlertCloud(byte[] body, object clientId)
		{
			try
			{
				LogMessage("[ResponseAlertCloud] In start of function.");
				if (body != null)
				{
					XmlDocument xmlDoc = Get(body);
					var outerXml = xmlDoc.OuterXml;
					LogMessage("[ResponseAlertCloud] Got outerxml of " + outerXml);
					AlertForm alertForm = clientId as AlertForm;
					if (alertForm != null)
						this.InvokeIfRequired(() =>
						{
							try
							{
								ResponseAlertCloud(body, alertForm);
							}
							catch (Exception ex)
							{
								LogMessage("[ResponseAlertCloud (inner)] Got exception: msg=" + ex.Message +
								           ", st=" + ex.StackTrace);
							}
						});
					else
					{
						LogMessage("client id was not form so can\'t process.  Outerxml was: " + outerXml);
					}

				}
				else
				{
					LogMessage("[ResponseAlertCloud] Got null for body");
				}

				LogMessage("[ResponseAlertCloud] Done with function");
			}
			catch (Exception ex)
			{
				LogMessage("[ResponseAlertCloud] Got exception: msg=" + ex.Message + ", st=" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Records the returned code for one alert in optimized_alerts.&lt;yyyy-MM-dd&gt;.csv. In
		/// command-line mode it closes the form once every sent alert has answered.
		/// </summary>
		void ResponseAlertCloud(byte[] body, AlertForm alertForm)
		{
			try
			{
				XmlDocument xmlDoc = Get(body);
				var code = Property(Node(xmlDoc, 0), "CODE", (string)null);

				LogMessage("Code for optimized strategy " + alertForm.GetWindowName() + ": " + code);
				var tradingDateString = GetLatestTradingDate()
					.ToString("yyyy-MM-dd");
				var csv = _outputDirectory + @"\optimized_alerts." + tradingDateString + ".csv";
				LogMessage("ResponseAlertCloud: writing to file " + csv);
				// For example, three alert responses after one multi-strategy save give a
				// Base,Cloud header followed by three rows.
				if (_cloudAlertsStarted)
				{
					System.IO.File.WriteAllText(csv,
						"Base,Cloud\n" + alertForm.GetWindowName() + "," + code + "\n");
					_cloudAlertsStarted = false;
				}
				else
				{
					StreamWriter streamWriter = System.IO.File.AppendText(csv);
					streamWriter.WriteLine(alertForm.GetWindowName() + "," + code);
					streamWriter.Close();
				}

				if (!_receivedCloudResponse.Contains(alertForm))
					_receivedCloudResponse.Add(alertForm);

				if (_commandLineMode && FinishedAlertClouds())
					Close();
			}
			catch (Exception ex)
			{
				LogMessage("Got exception in ResponseAlertCloud: " + ex.StackTrace);
			}
		}

		bool FinishedAlertClouds()
		{
			return _receivedCloudResponse.Count == _savingToCloud.Count;
		}

		/// <summary>
		/// Maps a date (default _usingDate) to the last completed trading day, where a weekday
		/// counts as complete from 18:00 (hour above 17). Weekend dates fall back to Friday, and
		/// Monday before 18:00 falls back three days. When no rule applies the result is
		/// DateTime.Now rather than the given date, so a Tuesday 18:30 input returns the present
		/// moment. Callers use only the date part.
		/// </summary>
		private DateTime GetLatestTradingDate(DateTime? refDate = null)
		{
			DateTime d = DateTime.Now;
			DateTime usedDate = _usingDate;
			if (refDate != null)
				usedDate = (DateTime)refDate;
			// Sat - All Day > Friday
			if (usedDate.DayOfWeek == DayOfWeek.Saturday)
				d = usedDate.AddDays(-1);
			// Sun - All Day > Friday
			else if (usedDate.DayOfWeek == DayOfWeek.Sunday)
				d = usedDate.AddDays(-2);
			// Mon - Before 6:00 PM > Friday
			else if (usedDate.Hour <= 17 && usedDate.DayOfWeek == DayOfWeek.Monday)
				d = usedDate.AddDays(-3);
			// Tue-Fri - Before 6:00 PM > Yesterday
			else if (usedDate.Hour <= 17)
				d = usedDate.AddDays(-1);
			return d;
		}

		/// <summary>
		/// For example, " Gap Up: Long " becomes "Gap Up_ Long".
		/// </summary>
		private string ScrubStrategyName(string strategyName)
		{
			strategyName = strategyName.Trim();
			strategyName = strategyName.Replace(":", "_");
			return strategyName;
		}

		/// <summary>
		/// Turns a config into a bare query string that includes the smart-stop column. For
		/// example, "a=1&amp;show0=X" gains the prefix, then "&amp;show1=SmartStopD", and loses the
		/// prefix again, leaving "a=1&amp;show0=X&amp;show1=SmartStopD".
		/// </summary>
		private string ScrubConfig(string config)
		{
			// order this way since we need smart stop to be placed in the configuration so the col_ver check will succeed
			config = AddSmartStopIfRequired(config);
			config = config.Replace("http://www.scanhost.example/View.php?", "");
			return config;
		}

		/// <summary>
		/// Adds the smart-stop column after the highest numbered showN key, unless some show key
		/// already holds that code. A trailing &amp;col_ver=1 is removed first and put back at the
		/// end, so "...&amp;show2=Y&amp;col_ver=1" becomes
		/// "...&amp;show2=Y&amp;show3=SmartStopD&amp;col_ver=1".
		/// </summary>
		private string AddSmartStopIfRequired(string config)
		{
			if (!config.StartsWith("http://www.scanhost.example/View.php?"))
				config = "http://www.scanhost.example/View.php?" + config;

			bool colVerFlag = false;
			if (config.EndsWith("&col_ver=1"))
			{
				config = config.Replace("&col_ver=1", "");
				colVerFlag = true;
			}

			NameValueCollection query = HttpUtility.ParseQueryString(config);
			var hasSmartStop = false;
			var lastShowNumber = 0;
			// Keys whose suffix is not a number are ignored for numbering. Because the count
			// starts at 0, a config with no show keys gets show1.
			foreach (var key in query.AllKeys)
			{
				if (key != null && key.StartsWith("show"))
				{
					if (query[key] == SMART_STOP_CODE)
						hasSmartStop = true;

					var numString = key.Replace("show", "");
					var result = -1;
					if (Int32.TryParse(numString, out result))
					{
						if (result > lastShowNumber)
							lastShowNumber = result;
					}
				}
			}

			if (!hasSmartStop)
			{
				config = config + "&show" + (lastShowNumber + 1) + "=" + SMART_STOP_CODE;
			}
			if (colVerFlag)
				config = config + "&col_ver=1";
			return config;
		}

		/// <summary>
		/// Decides whether an optimized strategy replaces its base. With match_all every strategy
		/// passes. Otherwise it needs a system score at or above the minimum, win rate and profit
		/// factor strictly above theirs, and a trade count strictly inside the range.
		/// </summary>
		private bool StrategyMatchesRules(OptimizedStrategy strategy)
		{
			if (_matchAll) return true;
			return
				strategy.SystemScore >= _options.MinSystemScore &&
				strategy.OutOfSampleWinRate > _options.MinOosWinRate &&
				strategy.OutOfSampleProfitFactor > _options.MinOosProfitFactor &&
				strategy.TradeCount > _options.MinTradeCount &&
				strategy.TradeCount < _options.MaxTradeCount;
		}

		/// <summary>
		/// Rebuilds the MultiStrategy's list so it holds only optimized versions, named
		/// "&lt;name&gt; (optimized)" and keeping the base strategy's odds settings. Base
		/// strategies with no qualifying optimized version are logged and left out of the final
		/// list. The window is renamed with the trading date.
		/// </summary>
		private void UpdateMultiStrategy(MultiStrategy multiStrategy)
		{
			List<MultiStrategy.DataWatcher> newWatchers = new List<MultiStrategy.DataWatcher>();
			List<MultiStrategy.DataWatcher> originalWatchers = new List<MultiStrategy.DataWatcher>();
			for (int i = 0; i < multiStrategy.MultiStrategyConfiguration.Strategies.Count; i++)
			{
				MultiStrategy.DataWatcher strategy = multiStrategy.MultiStrategyConfiguration.Strategies[i];
				if (strategy != null && strategy.Name != null)
				{
					var cleanName = ScrubStrategyName(strategy.Name);
					if (_optimizedStrategies.ContainsKey(cleanName) && _optimizedStrategies[cleanName].OptimalFound &&
					    StrategyMatchesRules(_optimizedStrategies[cleanName]))
					{
						OptimizedStrategy optimizedStrategy = _optimizedStrategies[cleanName];
						var newStrategy = new MultiStrategy.DataWatcher(multiStrategy);
						LogMessage("[UpdateMultiStrategy] Going to get config for basename " + cleanName);
						var scrubbedConfig = ScrubConfig(optimizedStrategy.Config);
						LogMessage("[UpdateMultiStrategy] Config was " + optimizedStrategy.Config +
						           " scrubbed to " +
						           scrubbedConfig);
						newStrategy.Config = scrubbedConfig;
						newStrategy.Name = cleanName + " (optimized)";
						newStrategy._userOddsSettings = strategy._userOddsSettings;
						newWatchers.Add(newStrategy);
					}
					else
					{
						LogMessage("[Not Adding Optimized Strategy] " + strategy.Name + " in optimized list? " +
						           _optimizedStrategies.ContainsKey(cleanName));
						if (_optimizedStrategies.ContainsKey(cleanName))
						{
							OptimizedStrategy oppStrategy = _optimizedStrategies[cleanName];
							// The reason checks use the opposite comparisons to
							// StrategyMatchesRules, so a value exactly at a strict threshold, or
							// OptimalFound being false, leaves the reason as "unknown". For
							// example, a win rate of exactly 59.0 fails the rule but matches no
							// reason.
							var exclusionReason = "unknown";
							if (oppStrategy.SystemScore < _options.MinSystemScore)
								exclusionReason = "SystemScore too low. Value " + oppStrategy.SystemScore +
								                  " vs threshold " + _options.MinSystemScore;
							else if (oppStrategy.OutOfSampleWinRate < _options.MinOosWinRate)
								exclusionReason = "OosWinRate too low. Value " + oppStrategy.OutOfSampleWinRate +
								                  " vs threshold " + _options.MinOosWinRate;
							else if (oppStrategy.OutOfSampleProfitFactor < _options.MinOosProfitFactor)
								exclusionReason = "OosProfitFactor too low. Value " + oppStrategy.OutOfSampleProfitFactor +
								                  " vs threshold " + _options.MinOosProfitFactor;
							else if (oppStrategy.TradeCount < _options.MinTradeCount)
								exclusionReason = "TradeCount too low. Value " + oppStrategy.TradeCount +
								                  " vs min threshold " + _options.MinTradeCount;

							else if (oppStrategy.TradeCount > _options.MaxTradeCount)
								exclusionReason = "TradeCount too high. Value " + oppStrategy.TradeCount +
								                  " vs max threshold " + _options.MaxTradeCount;
							LogMessage("[Optimized Strategy Not Added] Name=" + cleanName + ", exlusionReason=" + exclusionReason + ", ooswr=" + oppStrategy.OutOfSampleWinRate + ", oospf=" + oppStrategy.OutOfSampleProfitFactor + ", count=" + oppStrategy.TradeCount + ", maxtradesperday=" + oppStrategy.MaxTradesPerDay);
						}

						originalWatchers.Add(strategy);
					}
				}
				else
				{
					if (strategy == null)
						LogMessage("[Strategy not found] Strategy null");
					else
						LogMessage("[Strategy not found] Strategy name null " + strategy.Config);
				}
			}

			String strategyWindowName = "Base Strategies Optimized " +
			                            GetLatestTradingDate()
				                            .ToString("yyyy-MM-dd");
			multiStrategy.RequestedWindowName = strategyWindowName;
			multiStrategy.MultiStrategyConfiguration.Strategies.Clear();
			foreach (MultiStrategy.DataWatcher strategy in newWatchers)
			{
				LogMessage("[Adding Optimized Strategy] " + strategy.Name);
				multiStrategy.MultiStrategyConfiguration.Strategies.Add(strategy);
			}
		}

		/// <summary>
		/// Re-imports the base layout. With _doingOddsmaker false the response restores the
		/// windows, and the restore callbacks perform the actual upload.
		/// </summary>
		private void UploadStrategies()
		{
			LoadStrategies();
		}

		/// <summary>
		/// Looks for optimal_strategies.&lt;yyyy-MM-dd&gt;.csv for the day before the trading date,
		/// stepping back over weekends, then tries one day earlier. Returns "" if neither exists.
		/// For example, a Monday trading date tries Friday, then Thursday.
		/// </summary>
		private string GetPreviousOptimizedFile()
		{
			var returnPath = "";
			DateTime optimizedDateTime = GetLatestTradingDate().AddDays(-1);
			if (optimizedDateTime.DayOfWeek == DayOfWeek.Sunday)
				optimizedDateTime = optimizedDateTime.AddDays(-2);
			else if (optimizedDateTime.DayOfWeek == DayOfWeek.Saturday)
				optimizedDateTime = optimizedDateTime.AddDays(-1);
			returnPath = _outputDirectory + @"\optimal_strategies." + optimizedDateTime.ToString("yyyy-MM-dd") +
			             ".csv";
			if (!File.Exists(returnPath))
				returnPath = _outputDirectory + @"\optimal_strategies." +
				             optimizedDateTime.AddDays(-1).ToString("yyyy-MM-dd") + ".csv";

			if (!File.Exists(returnPath))
				returnPath = "";
			return returnPath;
		}

		private string GetLatestOptimizedFile()
		{
			var returnPath = "";
			var files = Directory.GetFiles(_outputDirectory);
			if (files.Length > 0)
			{
				// Names are sorted as strings and the last match wins, so yyyy-MM-dd names give
				// the newest date. For stage 2, "optimal_strategies.D.stage1.csv" sorts after
				// "optimal_strategies.D.csv" ('s' after 'c'), so the stage file wins for the same
				// date. Unstaged files still match in the last branch for every stage.
				List<string> sortedFiles = files.OrderBy(x => x).ToList();
				foreach (var file in sortedFiles)
				{
					var fileName = Path.GetFileName(file);
					if (_stage == 1 && fileName.StartsWith("optimal_strategies.") && !fileName.Contains("stage"))
						returnPath = file;
					else if (_stage > 1 && fileName.StartsWith("optimal_strategies.") &&
					         fileName.EndsWith("stage" + (_stage - 1) + ".csv"))
						returnPath = file;
					else if (fileName.StartsWith("optimal_strategies.") && !fileName.Contains("stage"))
						returnPath = file;
				}
			}

			return returnPath;
		}

		/// <summary>
		/// Restores the pre-optimized alerts without running OddsMaker. FormRestored uploads once
		/// all of them are back.
		/// </summary>
		private void buttonRunPreoptimized_Click(object sender, EventArgs e)
		{
			_doingOddsmaker = false;
			_loadingPreOptimized = true;
			GetPreOptimizedStrategies();
		}

		/// <summary>
		/// Restores the pre-optimized alerts. After their columns arrive, OnLoaded starts OddsMaker
		/// with each alert's own test length.
		/// </summary>
		private void buttonPreOptimizedOddsMaker_Click(object sender, EventArgs e)
		{
			_doingOddsmaker = false;
			_doingOddsMakerPreOptimized = true;
			_loadingPreOptimized = true;
			GetPreOptimizedStrategies();
		}
	}
}
