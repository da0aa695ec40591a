// Stand-in for the maker's CyleNia library (not served by any registry): the strategy
// configuration, rebuilt from AutoOptimizer's calls. The filter catalogue comes from the scan server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using CyleNia.ServerConnection;
using static CyleNia.XML.XmlHelper;

namespace CyleNia.TIProData
{
	/// <summary>A strategy's config string: its parameters joined by &amp;, its columns as show0, show1…</summary>
	public class AlertStrategy
	{
		private static readonly Regex ShowColumn = new Regex(@"^show\d+=");
		private readonly string _config;

		public AlertStrategy(string config)
		{
			_config = config;
			Columns = Parameters().Where(p => ShowColumn.IsMatch(p)).Select(p => p.Substring(p.IndexOf('=') + 1)).ToList();
		}

		public List<string> Columns { get; }

		/// <summary>The config with its other parameters kept and its columns set to Columns.</summary>
		public string MakeConfigString()
		{
			return string.Join("&", Parameters().Where(p => !ShowColumn.IsMatch(p))
				.Concat(Columns.Select((column, i) => "show" + i + "=" + column)));
		}

		private IEnumerable<string> Parameters()
		{
			return _config.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}

namespace CyleNia.TIProData.Configuration
{
	public enum ConfigurationType
	{
		AlertGeneratorSettings
	}

	public class ConfigurationWindowManager
	{
		public string CurrentSettingsString { get; private set; }
		public object CurrentSettings { get; private set; }
		public List<string> FiltersInOrder { get; } = new List<string>();

		/// <summary>
		/// Asks the server for its filter catalogue, then reads the config against it: the filters
		/// the config sets with Min… or Max…, in the catalogue's order, and calls onLoaded.
		/// </summary>
		public void LoadFromServer(ConnectionMaster connectionMaster, ConfigurationType type,
			Action<ConfigurationWindowManager> onLoaded, string config, object owner, bool hidden)
		{
			var message = TalkWithServer.CreateMessage("command", "filters", "type", type);
			connectionMaster.SendManager.SendMessage(message, (body, clientId) =>
			{
				CurrentSettingsString = config;
				var catalogue = Node(Node(Get(body), 0), "FILTERS");
				if (catalogue != null)
				{
					var settings = HttpUtility.ParseQueryString(config);
					foreach (XmlNode filter in catalogue.ChildNodes)
					{
						var code = Property(filter, "CODE", "");
						if (settings["Min" + code] != null || settings["Max" + code] != null)
							FiltersInOrder.Add(code);
					}

					CurrentSettings = new AlertStrategy(config);
				}

				onLoaded(this);
			}, false, null, null);
		}
	}
}
