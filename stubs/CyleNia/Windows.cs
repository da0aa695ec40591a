// Stand-in for the maker's CyleNia library (not served by any registry): the windows that layouts
// hold, their odds settings and the layout manager, rebuilt from AutoOptimizer's calls. A window
// here holds and saves its strategies; it doesn't stream alerts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.TIProData;
using CyleNia.TIProData.Interfaces;
using static CyleNia.XML.XmlHelper;

namespace CyleNia.TIProGUI
{
	public static class GuiEnvironment
	{
		private static readonly Dictionary<string, ConnectionMaster> ConnectionMasters =
			new Dictionary<string, ConnectionMaster>();

		public static Action<Form, object> FormLayoutRestoredCode;
		public static Action<MultiStrategy> MultiStrategyRestoredCode;

		public static void Add(string name, ConnectionMaster connectionMaster)
		{
			ConnectionMasters[name] = connectionMaster;
		}

		internal static ConnectionMaster GetConnectionMaster(string name)
		{
			ConnectionMaster connectionMaster;
			ConnectionMasters.TryGetValue(name, out connectionMaster);
			return connectionMaster;
		}

		public static GeneralInfo GetGeneralInfo(ISendManager sendManager)
		{
			return new GeneralInfo(sendManager);
		}

		/// <summary>The window name that a config carries in its WN parameter, or "".</summary>
		public static string GetWindowName(string config)
		{
			return HttpUtility.ParseQueryString(config ?? "")["WN"] ?? "";
		}
	}

	public static class OddsMakerConfiguration
	{
		/// <summary>A strategy's odds settings, kept as attributes named after the fields.</summary>
		public class OddsMakerConfigMemento
		{
			public bool Long, UseProfitTarget, UseStopLoss, UseWiggle, UsePercent, UseExitTimeMinutesAfter;
			public bool UseExitAtTimeOfDay, UseExitTimeFutureOpen, UseExitTimeFutureClose, UseExitCondPercent;
			public bool UseExitCondBars, UseExitCondAnotherAlert;
			public int DaysOfTest, EntryHoursStart, EntryMinutesStart, EntryHoursEnd, EntryMinutesEnd;
			public int ExitTimeMinutesAfter, ExitTimeMinutesBefore, ExitTimeOpenDays, ExitTimeCloseDays;
			public double? ProfitTarget, StopLoss, ExitCondPercent, ExitCondBars;
			public string ExitCondition;

			/// <summary>Reads the fields from the element's attributes; one that is missing or doesn't parse stays.</summary>
			public void Load(XmlNode node)
			{
				foreach (var field in GetType().GetFields())
				{
					var text = Property(node, field.Name, (string)null);
					var type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
					try
					{
						if (text != null)
							field.SetValue(this, Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
					}
					catch (FormatException)
					{
					}
				}
			}

			public void Save(XmlElement node)
			{
				foreach (var field in GetType().GetFields().Where(field => field.GetValue(this) != null))
					node.SetAttribute(field.Name, Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture));
			}
		}
	}

	/// <summary>Restores the windows of a layout through the restorers that the window types register.</summary>
	public class LayoutManager
	{
		private static readonly Dictionary<string, Func<XmlNode, Form>> Restorers =
			new Dictionary<string, Func<XmlNode, Form>>();

		private static LayoutManager _instance;

		public static LayoutManager Instance()
		{
			return _instance ?? (_instance = new LayoutManager());
		}

		internal static void Register(string formType, Func<XmlNode, Form> restorer)
		{
			Restorers[formType] = restorer;
		}

		/// <summary>
		/// Opens a window for each child element of the layout whose FORM_TYPE is registered, then
		/// calls FormLayoutRestoredCode and, for a multi-strategy window, MultiStrategyRestoredCode.
		/// The placement arguments are not used by this stand-in.
		/// </summary>
		public void Restore(XmlNode layout, bool ignorePosition, bool cascade, bool dock, string dockPanel,
			string parentName, int offset, bool fromCloud)
		{
			foreach (XmlNode node in layout.ChildNodes)
			{
				Func<XmlNode, Form> restorer;
				if (!Restorers.TryGetValue(Property(node, "FORM_TYPE", ""), out restorer))
					continue;
				var form = restorer(node);
				form.Show();
				GuiEnvironment.FormLayoutRestoredCode?.Invoke(form, layout);
				if (form is MultiStrategy)
					GuiEnvironment.MultiStrategyRestoredCode?.Invoke((MultiStrategy)form);
			}
		}
	}

	public class MultiStrategy : Form
	{
		private const string FormType = "MULTI_STRATEGY_WINDOW";
		private readonly ListBox _strategyList = new ListBox { Dock = DockStyle.Fill };

		public MultiStrategy()
		{
			Controls.Add(_strategyList);
		}

		public Configuration MultiStrategyConfiguration { get; } = new Configuration();

		public string RequestedWindowName
		{
			get { return Text; }
			set { Text = value; }
		}

		public static void RegisterLayout()
		{
			LayoutManager.Register(FormType, node =>
			{
				var window = new MultiStrategy { RequestedWindowName = Property(node, "WINDOW_NAME", "") };
				foreach (var strategy in Node(node, "STRATEGIES")?.ChildNodes.OfType<XmlElement>() ??
				                         Enumerable.Empty<XmlElement>())
				{
					var watcher = new DataWatcher(window)
						{ Name = Property(strategy, "NAME", ""), Config = Property(strategy, "CONFIG", "") };
					watcher._userOddsSettings.Load(strategy);
					window.MultiStrategyConfiguration.Strategies.Add(watcher);
					window._strategyList.Items.Add(watcher.Name);
				}

				return window;
			});
		}

		/// <summary>Appends this window's element: its name and a STRATEGIES element of its strategies.</summary>
		public void SaveLayout(XmlNode parent)
		{
			var window = NewNode(parent, "WINDOW");
			window.SetAttribute("FORM_TYPE", FormType);
			window.SetAttribute("WINDOW_NAME", RequestedWindowName);
			var strategies = NewNode(window, "STRATEGIES");
			foreach (var watcher in MultiStrategyConfiguration.Strategies)
			{
				var strategy = NewNode(strategies, "STRATEGY");
				strategy.SetAttribute("NAME", watcher.Name);
				strategy.SetAttribute("CONFIG", watcher.Config);
				watcher._userOddsSettings?.Save(strategy);
			}
		}

		public class Configuration
		{
			public List<DataWatcher> Strategies { get; } = new List<DataWatcher>();
		}

		public class DataWatcher
		{
			public DataWatcher(MultiStrategy multiStrategy)
			{
			}

			public string Name { get; set; }
			public string Config { get; set; }
			public OddsMakerConfiguration.OddsMakerConfigMemento _userOddsSettings =
				new OddsMakerConfiguration.OddsMakerConfigMemento();
		}
	}

	public class AlertForm : Form
	{
		private const string FormType = "ALERT_WINDOW";
		private readonly string _config;
		private OddsMakerConfiguration.OddsMakerConfigMemento _oddsMakerSettings =
			new OddsMakerConfiguration.OddsMakerConfigMemento();

		public AlertForm(ConnectionMaster connectionMaster, string config)
		{
			_config = config;
			Text = GetWindowName();
		}

		public static void RegisterLayout()
		{
			LayoutManager.Register(FormType, node =>
			{
				var window = new AlertForm(GuiEnvironment.GetConnectionMaster(""), Property(node, "CONFIG", ""));
				window._oddsMakerSettings.Load(node);
				return window;
			});
		}

		public string GetConfigString()
		{
			return _config;
		}

		public string GetWindowName()
		{
			return GuiEnvironment.GetWindowName(_config);
		}

		public void SetOddsMakerSettings(OddsMakerConfiguration.OddsMakerConfigMemento settings)
		{
			_oddsMakerSettings = settings;
		}

		public OddsMakerConfiguration.OddsMakerConfigMemento GetOddsMakerSettings()
		{
			return _oddsMakerSettings;
		}

		/// <summary>Appends this window's element: its config and its odds settings.</summary>
		public void SaveLayout(XmlNode parent)
		{
			var window = NewNode(parent, "WINDOW");
			window.SetAttribute("FORM_TYPE", FormType);
			window.SetAttribute("CONFIG", _config);
			_oddsMakerSettings?.Save(window);
		}
	}
}
