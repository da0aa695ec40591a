// Stand-in for the maker's CyleNia library (not served by any registry): the OddsMaker client and
// its results, rebuilt from AutoOptimizer's calls. The backtest itself runs on the scan server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.TIProData.Interfaces;
using LumenWorks.Framework.IO.Csv;
using static CyleNia.XML.XmlHelper;

namespace CyleNia.TIProData
{
	public enum OddsMakerColumnConfiguration
	{
		SameAsInCriteria,
		InPlayForm
	}

	public enum SelectedLocation
	{
		Nasdaq
	}

	public enum TimeoutType
	{
		Timeout,
		BeforeClose,
		AtOpen,
		AtClose
	}

	public enum ExitConditionType
	{
		None,
		Alert,
		TrailingStop,
		TrailingStop2
	}

	public enum OddsMakerDisposition
	{
		NotStarted,
		SearchingOtherPlatformServers,
		Working,
		Done,
		Failed
	}

	/// <summary>A backtest request; the entry window is in minutes after midnight.</summary>
	public class OddsMakerRequest
	{
		public bool SuccessDirectionUp, StopLossWiggle, SuccessTypePercent, XmlMode, RequestCsvFile;
		public int DaysOfTest, SkipDays, EntryTimeStart, EntryTimeEnd, TimeoutMinutes, BeforeCloseMinutes;
		public int AtOpenDays, AtCloseDays;
		public double? ProfitTarget, StopLoss;
		public double SuccessMinMove, ExitConditionTrailingStop;
		public string EntryCondition, ExitConditionAlert;
		public OddsMakerColumnConfiguration ColumnConfig;
		public SelectedLocation Location;
		public TimeoutType TimeoutType;
		public ExitConditionType ExitConditionType;
	}

	public class OddsMakerManager
	{
		public static bool LotsOfResults;
		private readonly ConnectionMaster _connectionMaster;

		public OddsMakerManager(ConnectionMaster connectionMaster)
		{
			_connectionMaster = connectionMaster;
		}

		public OddsMaker GetOddsMaker(OddsMakerRequest request)
		{
			return new OddsMaker(_connectionMaster.SendManager, request);
		}
	}

	/// <summary>
	/// One backtest. Start sends the request; the server's answer, handed back after Start has
	/// returned, raises the progress elements, then the SUMMARY element, then the CSV.
	/// </summary>
	public class OddsMaker
	{
		private readonly ISendManager _sendManager;
		private readonly OddsMakerRequest _request;

		public OddsMaker(ISendManager sendManager, OddsMakerRequest request)
		{
			_sendManager = sendManager;
			_request = request;
		}

		public event Action<OddsMaker> OddsMakerStatus;
		public event Action<XmlNode, OddsMaker> OddsMakerProgressXml;
		public event Action<string, OddsMaker> OddsMakerCSV;

		public OddsMakerDisposition OddsMakerDisposition { get; private set; }

		public bool CanStart()
		{
			return OddsMakerDisposition == OddsMakerDisposition.NotStarted;
		}

		public void Start()
		{
			OddsMakerDisposition = OddsMakerDisposition.Working;
			var message = new List<object> { "command", "oddsmaker" };
			foreach (var field in typeof(OddsMakerRequest).GetFields())
				message.AddRange(new[] { field.Name, field.GetValue(_request) });
			_sendManager.SendMessage(TalkWithServer.CreateMessage(message.ToArray()), Response, false, this, null);
		}

		private void Response(byte[] body, object clientId)
		{
			var answer = Node(Get(body), 0);
			OddsMakerDisposition = answer == null ? OddsMakerDisposition.Failed : OddsMakerDisposition.Done;
			foreach (var element in answer?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
			{
				if (element.Name == "CSV")
					OddsMakerCSV?.Invoke(element.InnerText, this);
				else
					OddsMakerProgressXml?.Invoke(element, this);
			}

			OddsMakerStatus?.Invoke(this);
		}
	}

	public class OddsMakerTradeRecord
	{
		private readonly Dictionary<string, string> _filters = new Dictionary<string, string>();

		public OddsMakerTradeRecord(string symbol, DateTime entryTime)
		{
			Symbol = symbol;
			EntryTime = entryTime;
		}

		public string Symbol { get; }
		public DateTime EntryTime { get; }

		public void AddFilter(string name, string value)
		{
			_filters[name] = value;
		}
	}

	public static class OddsMakerResults
	{
		/// <summary>
		/// The trade in the reader's current row. This stand-in reads the symbol and the entry time,
		/// which trades are ordered and deduplicated by; a row without them throws.
		/// </summary>
		public static OddsMakerTradeRecord GetTradeFromCsvRecord(CsvReader record, bool entry, bool exit, bool profit)
		{
			return new OddsMakerTradeRecord(record["Symbol"],
				DateTime.Parse(record["Entry Time"], CultureInfo.InvariantCulture));
		}

		/// <summary>The first trade of each symbol and entry time, in order.</summary>
		public static List<OddsMakerTradeRecord> DeduplicateTrades(List<OddsMakerTradeRecord> trades)
		{
			var seen = new HashSet<Tuple<string, DateTime>>();
			return trades.Where(trade => seen.Add(Tuple.Create(trade.Symbol, trade.EntryTime))).ToList();
		}
	}

	public class GeneralInfo
	{
		private int _oddsMakerDays;

		/// <summary>Asks the server for its general information; its answer fills in the values.</summary>
		public GeneralInfo(ISendManager sendManager)
		{
			sendManager.SendMessage(TalkWithServer.CreateMessage("command", "general_info"),
				(body, clientId) =>
				{
					_oddsMakerDays = Property(Node(Node(Get(body), 0), "GENERAL_INFO"), "ODDSMAKER_DAYS",
						_oddsMakerDays);
				}, false, null, null);
		}

		public int GetOddsMakerDays()
		{
			return _oddsMakerDays;
		}
	}
}
