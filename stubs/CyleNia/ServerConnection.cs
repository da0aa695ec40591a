// Stand-in for the maker's CyleNia library (not served by any registry): the connection to the scan
// server, rebuilt from AutoOptimizer's calls. It talks to the ScanHost stand-in over HTTP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProData;
using CyleNia.TIProData.Interfaces;
using static CyleNia.XML.XmlHelper;

namespace CyleNia.TIProData.Interfaces
{
	public interface ISendManager
	{
		void SendMessage(Dictionary<string, byte[]> message, Action<byte[], object> callback, bool streaming,
			object clientId, object cancelToken);
	}
}

namespace CyleNia.ServerConnection
{
	public static class TalkWithServer
	{
		/// <summary>Key, value, key, value… with each value in UTF-8 by its invariant ToString().</summary>
		public static Dictionary<string, byte[]> CreateMessage(params object[] keysAndValues)
		{
			var message = new Dictionary<string, byte[]>();
			for (var i = 0; i + 1 < keysAndValues.Length; i += 2)
				message[keysAndValues[i].ToString()] =
					Encoding.UTF8.GetBytes(Convert.ToString(keysAndValues[i + 1], CultureInfo.InvariantCulture) ?? "");
			return message;
		}
	}

	public class ConnectionMaster
	{
		public ConnectionMaster()
		{
			LoginManager = new LoginManager();
			ConnectionBase = new ConnectionBase();
			SendManager = new SendManager(this);
			OddsMakerManager = new OddsMakerManager(this);
		}

		public LoginManager LoginManager { get; }
		public ConnectionBase ConnectionBase { get; }
		public SendManager SendManager { get; }
		public OddsMakerManager OddsMakerManager { get; }
	}

	public class LoginManager
	{
		public string VendorId { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class ConnectionBase
	{
		public ConnectionFactory ConnectionFactory { get; set; }
	}

	public class ConnectionFactory
	{
		public ConnectionFactory(string address)
		{
			Address = address;
		}

		public string Address { get; }
	}

	public class ConnectionHelper
	{
		public ConnectionHelper(List<XmlNode> config)
		{
		}

		/// <summary>The server that the SERVER element of the configuration names (HOST, PORT).</summary>
		public ConnectionFactory FindSavedConnection(List<XmlNode> config)
		{
			var server = Node(config, "SERVER");
			return new ConnectionFactory("http://" + Property(server, "HOST", "127.0.0.1") + ":" +
			                             Property(server, "PORT", 8480) + "/");
		}
	}

	/// <summary>
	/// Sends one message at a time, in the order sent, and hands each answer (null when the server
	/// can't be reached) to its callback through the SynchronizationContext of the thread that made
	/// the connection, so no answer arrives before that thread's message loop runs.
	/// </summary>
	public class SendManager : ISendManager
	{
		private readonly ConnectionMaster _connectionMaster;
		private readonly SynchronizationContext _context;
		private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

		public SendManager(ConnectionMaster connectionMaster)
		{
			_connectionMaster = connectionMaster;
			_context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
			var thread = new Thread(() =>
			{
				foreach (var send in _queue.GetConsumingEnumerable())
					send();
			});
			thread.IsBackground = true;
			thread.Start();
		}

		public void SendMessage(Dictionary<string, byte[]> message, Action<byte[], object> callback, bool streaming,
			object clientId, object cancelToken)
		{
			_queue.Add(() =>
			{
				var answer = Send(message);
				_context.Post(state => callback(answer, clientId), null);
			});
		}

		private byte[] Send(Dictionary<string, byte[]> message)
		{
			var login = _connectionMaster.LoginManager;
			var fields = message.Select(pair => pair.Key + "=" + HttpUtility.UrlEncode(pair.Value))
				.Concat(new[]
				{
					"vendor_id=" + HttpUtility.UrlEncode(login.VendorId), "username=" + HttpUtility.UrlEncode(login.Username),
					"password=" + HttpUtility.UrlEncode(login.Password)
				});
			try
			{
				using (var client = new WebClient())
				{
					client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					return client.UploadData(_connectionMaster.ConnectionBase.ConnectionFactory.Address,
						Encoding.UTF8.GetBytes(string.Join("&", fields)));
				}
			}
			catch (WebException)
			{
				return null;
			}
		}
	}
}
