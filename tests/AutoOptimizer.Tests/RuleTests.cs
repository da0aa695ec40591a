/*
 * Checks MainForm's private rules without showing a window, by making the form through
 * FormatterServices.GetUninitializedObject and reaching its members through reflection. Form fills
 * Options with each command-line default and sets the fields a rule reads. Set writes a field, or
 * a property if no such field exists. Call invokes a private instance method. Strategy builds an
 * OptimizedStrategy whose defaults sit just above every threshold, so each test changes one value.
 * The cases cover trading dates, cloud links, strategy thresholds, file choice, config scrubbing,
 * trade sorting and the OddsMaker request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using CommandLine;
using CyleNia.TIProData;
using CyleNia.TIProGUI;
using Xunit;
using Memento = CyleNia.TIProGUI.OddsMakerConfiguration.OddsMakerConfigMemento;

namespace AutoOptimizer.Tests
{
	/// <summary>The rules that the jobs rest on, called on a MainForm whose window is never made.</summary>
	public class RuleTests
	{
		/// <summary>
		/// Call searches only these flags, so it cannot find static or public methods.
		/// </summary>
		private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		/// <summary>A MainForm with the command line's default options and these fields set.</summary>
		private static MainForm Form(params object[] fieldsAndValues)
		{
			// No constructor runs, so every field starts at its default, and any field that a
			// tested method reads must be set below.
			var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
			// Options is a non-public nested type, and the true argument allows its non-public
			// constructor.
			var options = Activator.CreateInstance(typeof(MainForm).GetNestedType("Options", BindingFlags.NonPublic), true);
			foreach (var property in options.GetType().GetProperties())
				property.SetValue(options, property.GetCustomAttribute<OptionAttribute>().Default);
			// The caller's pairs come after these, so a repeated name such as _stage is set later
			// and wins.
			var fields = new object[] { "_options", options, "SMART_STOP_CODE", "SmartStopD", "_stage", 1 }
				.Concat(fieldsAndValues).ToArray();
			// Even slots hold names and odd slots hold values, so an odd count throws on the last
			// name.
			for (var i = 0; i < fields.Length; i += 2)
				Set(form, (string)fields[i], fields[i + 1]);
			return form;
		}

		private static void Set(object target, string name, object value)
		{
			// Fields of any visibility are tried first. The fallback finds public properties only,
			// and an unknown name throws there.
			var field = target.GetType().GetField(name, Private | BindingFlags.Public);
			if (field != null)
				field.SetValue(target, value);
			else
				target.GetType().GetProperty(name).SetValue(target, value);
		}

		private static object Call(MainForm form, string method, params object[] args)
		{
			// Lookup is by name alone, so an overloaded method is ambiguous. Exceptions thrown
			// inside arrive wrapped in TargetInvocationException.
			return typeof(MainForm).GetMethod(method, Private).Invoke(form, args);
		}

		private static object Strategy(params object[] fieldsAndValues)
		{
			object strategy = Activator.CreateInstance(typeof(MainForm.OptimizedStrategy));
			// Each default is one step above a failing value in the test below, for example win
			// rate 59.1 passes and 59.0 fails.
			var fields = new object[] { "SystemScore", 11.0, "OutOfSampleWinRate", 59.1, "OutOfSampleProfitFactor", 1.9, "TradeCount", 101 }
				.Concat(fieldsAndValues).ToArray();
			for (var i = 0; i < fields.Length; i += 2)
				Set(strategy, (string)fields[i], fields[i + 1]);
			return strategy;
		}

		[Theory]
		[InlineData("2026-12-12 10:00", "2026-12-11")] // Saturday
		[InlineData("2026-12-13 23:00", "2026-12-11")] // Sunday
		[InlineData("2026-12-14 17:59", "2026-12-11")] // Monday before 18:00
		[InlineData("2026-12-16 09:00", "2026-12-15")] // Wednesday before 18:00
		public void TheLatestTradingDateSkipsWeekendsAndTheDayBeforeTheClose(string moment, string tradingDate)
		{
			// Weekend moments go back to Friday, and a weekday before 18:00 counts as the business
			// day before it.
			var result = (DateTime)Call(Form(), "GetLatestTradingDate", (DateTime?)DateTime.Parse(moment));
			Assert.Equal(DateTime.Parse(tradingDate), result.Date);
		}

		[Fact]
		public void TheCloudLinkOptionIsUsedOnlyWithThirtyTwoCharacters()
		{
			var linkFile = Path.GetTempFileName();
			// The trailing CRLF is removed, since the expected link is "FromTheFile".
			File.WriteAllText(linkFile, "FromTheFile\r\n");
			var config = new XmlDocument();
			config.LoadXml("<CONFIG><BASE_STRATEGIES_CLOUD_LINK_FILE VALUE=\"" + linkFile + "\" /></CONFIG>");
			// _config holds the parsed config nodes, and the link file's path is read from them.
			var form = Form("_config", new List<XmlNode> { config.DocumentElement });
			var options = typeof(MainForm).GetField("_options", Private).GetValue(form);

			Set(options, "CloudLink", new string('a', 32));
			Assert.Equal(new string('a', 32), Call(form, "GetBaseStrategyCloudLink"));
			Set(options, "CloudLink", new string('a', 31));
			Assert.Equal("FromTheFile", Call(form, "GetBaseStrategyCloudLink"));
			File.Delete(linkFile);
			// With the link file gone and the option too short, the link is an empty string.
			Assert.Equal("", Call(form, "GetBaseStrategyCloudLink"));
		}

		[Fact]
		public void AStrategyMatchesOnlyAboveEveryThreshold()
		{
			var form = Form();
			Assert.True((bool)Call(form, "StrategyMatchesRules", Strategy()));
			foreach (var failing in new[]
			         {
				         Strategy("SystemScore", 10.9), Strategy("OutOfSampleWinRate", 59.0),
				         Strategy("OutOfSampleProfitFactor", 1.8), Strategy("TradeCount", 100), Strategy("TradeCount", 500)
			         })
				Assert.False((bool)Call(form, "StrategyMatchesRules", failing));
			// TradeCount 500 fails above, so there is an upper trade bound as well. With _matchAll
			// set, even zero trades pass.
			Assert.True((bool)Call(Form("_matchAll", true), "StrategyMatchesRules", Strategy("TradeCount", 0)));
		}

		[Fact]
		public void TheLatestOptimizedFileFollowsTheStage()
		{
			var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
			foreach (var name in new[]
			         {
				         "optimal_strategies.2026-12-10.csv", "optimal_strategies.2026-12-11.csv",
				         "optimal_strategies.2026-12-11.stage1.csv", "optimal_strategies.2026-12-11.stage2.csv"
			         })
				File.WriteAllText(Path.Combine(directory, name), "");

			// The default stage 1 picks the newest plain dated file and ignores the staged ones.
			// Stage 2 picks that date's stage1 file.
			Assert.EndsWith("2026-12-11.csv", (string)Call(Form("_outputDirectory", directory), "GetLatestOptimizedFile"));
			Assert.EndsWith("stage1.csv", (string)Call(Form("_outputDirectory", directory, "_stage", 2), "GetLatestOptimizedFile"));
			Directory.Delete(directory, true);
		}

		/// <summary>
		/// Any URL prefix up to '?' is dropped. SmartStopD takes the next show index after the
		/// highest one present (show0 and show3 give show4), goes before col_ver, and is not added
		/// if it is already shown.
		/// </summary>
		[Theory]
		[InlineData("form=1&MinRV=2", "form=1&MinRV=2&show1=SmartStopD")]
		[InlineData("form=1&show0=Price&show3=RV", "form=1&show0=Price&show3=RV&show4=SmartStopD")]
		[InlineData("http://www.scanhost.example/View.php?form=1&show0=SmartStopD", "form=1&show0=SmartStopD")]
		[InlineData("form=1&show0=Price&col_ver=1", "form=1&show0=Price&show1=SmartStopD&col_ver=1")]
		public void ScrubbingAConfigAddsTheSmartStopColumnOnce(string config, string scrubbed)
		{
			Assert.Equal(scrubbed, Call(Form(), "ScrubConfig", config));
		}

		[Fact]
		public void SortingOrdersTradesByEntryTimeAndDropsRepeatsAndBadRows()
		{
			var csv = "Symbol,Entry Time,Price\n" +
			          "B,2026-12-11 10:00:00,2\n" +
			          "A,2026-12-11 09:31:00,1\n" +
			          "B,2026-12-11 10:00:00,2\n" +
			          "C,not a time,3\n";
			var nl = Environment.NewLine;
			// The header stays and the lines end with Environment.NewLine. The repeated B row and
			// the row whose time doesn't parse are both removed.
			Assert.Equal("Symbol,Entry Time,Price" + nl + "A,2026-12-11 09:31:00,1" + nl + "B,2026-12-11 10:00:00,2" + nl,
				Call(Form(), "SortRecords", csv));
		}

		[Fact]
		public void TheOddsMakerRequestFollowsTheStrategysSettings()
		{
			var settings = new Memento
			{
				Long = true, DaysOfTest = 4, EntryHoursStart = 9, EntryMinutesStart = 45, EntryHoursEnd = 16,
				UseProfitTarget = true, UseExitTimeFutureClose = true, ExitTimeCloseDays = 2, UseExitCondBars = true
			};
			var form = Form("_doingOddsMakerPreOptimized", true);
			// Entry 9:45 gives 585 minutes and 16:00 gives 960. Long sets SuccessDirectionUp. The
			// profit target is 1.0 with no value given, and the stop loss stays null because
			// UseStopLoss is off.
			var request = (OddsMakerRequest)Call(form, "GetOddsMakerRequest", settings, "form=1");
			Assert.Equal(new object[] { 585, 960, 4, 0, true, "form=1" },
				new object[] { request.EntryTimeStart, request.EntryTimeEnd, request.DaysOfTest, request.SkipDays,
					request.SuccessDirectionUp, request.EntryCondition });
			Assert.Equal(new double?[] { 1.0, null }, new[] { request.ProfitTarget, request.StopLoss });
			// An exit at the close two days out maps to AtClose with 2, and the bars exit
			// condition maps to TrailingStop2 at 0.5.
			Assert.Equal(new object[] { TimeoutType.AtClose, 2, ExitConditionType.TrailingStop2, 0.5 },
				new object[] { request.TimeoutType, request.AtCloseDays, request.ExitConditionType, request.ExitConditionTrailingStop });

			settings = new Memento { UseStopLoss = true, StopLoss = 3, UseExitAtTimeOfDay = true, ExitTimeMinutesBefore = 15, UseExitCondPercent = true };
			request = (OddsMakerRequest)Call(form, "GetOddsMakerRequest", settings, "form=1");
			// An exit 15 minutes before the close maps to BeforeClose, and the percent exit
			// condition maps to TrailingStop.
			Assert.Equal(new object[] { 3.0, TimeoutType.BeforeClose, 15, ExitConditionType.TrailingStop, 0.5 },
				new object[] { request.StopLoss, request.TimeoutType, request.BeforeCloseMinutes, request.ExitConditionType,
					request.ExitConditionTrailingStop });

			settings = new Memento { UseExitTimeFutureOpen = true, ExitTimeOpenDays = 1, UseExitCondAnotherAlert = true };
			request = (OddsMakerRequest)Call(form, "GetOddsMakerRequest", settings, "form=1");
			Assert.Equal(new object[] { TimeoutType.AtOpen, 1, ExitConditionType.Alert },
				new object[] { request.TimeoutType, request.AtOpenDays, request.ExitConditionType });

			settings = new Memento { ExitTimeMinutesAfter = 30 };
			// With no exit flag set, the request times out after ExitTimeMinutesAfter minutes and
			// has no exit condition.
			request = (OddsMakerRequest)Call(form, "GetOddsMakerRequest", settings, "form=1");
			Assert.Equal(new object[] { TimeoutType.Timeout, 30, ExitConditionType.None },
				new object[] { request.TimeoutType, request.TimeoutMinutes, request.ExitConditionType });
		}

		[Fact]
		public void AnOutOfSampleRequestTestsOneDaySkippedBackFromTodayToTheChosenDate()
		{
			var form = Form("_doingOddsMakerPreOptimized", true, "_oddsMakerOutOfSampleBase", true,
				"_usingDate", ProgramRun.TradingDaysAgo(2));
			var request = (OddsMakerRequest)Call(form, "GetOddsMakerRequest", new Memento { DaysOfTest = 4 }, "form=1");
			// The memento's DaysOfTest of 4 is replaced by one day. The two-business-day distance
			// from the latest trading date becomes SkipDays.
			Assert.Equal(new[] { 1, 2 }, new[] { request.DaysOfTest, request.SkipDays });
		}

		[Fact]
		public void TimeframeAndHoldDaysComeFromTheExit()
		{
			var form = Form();
			// An exit at a time of day means intraday, true, with 0 hold days.
			Assert.Equal(new object[] { true, 0 }, new[] { Call(form, "GetTimeframe", new Memento { UseExitAtTimeOfDay = true }),
				Call(form, "GetHoldDays", new Memento { UseExitAtTimeOfDay = true }) });
			var swing = new Memento { UseExitTimeFutureOpen = true, ExitTimeOpenDays = 3, UseExitTimeFutureClose = true, ExitTimeCloseDays = 5 };
			// With both future exits set, the open exit's 3 days win. Once that exit is turned
			// off, the close exit's 5 days are used.
			Assert.Equal(new object[] { false, 3 }, new[] { Call(form, "GetTimeframe", swing), Call(form, "GetHoldDays", swing) });
			swing.UseExitTimeFutureOpen = false;
			Assert.Equal(5, Call(form, "GetHoldDays", swing));
		}
	}
}
