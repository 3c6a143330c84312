using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace PrintShopServer
{
	/// <summary>
	/// The server's settings, stored as values of the registry key
	/// HKEY_LOCAL_MACHINE\SOFTWARE\PrintShopServer (under Mono in the folder that MONO_REGISTRY_PATH
	/// names, else in /etc/mono/registry), where the service manager saves them and the service
	/// reads them. A value that is not stored reads as its default. The Set methods keep a value
	/// pending, and return the exception that refuses it, or null; Save stores what is pending and
	/// Reset drops it.
	/// </summary>
	public class Configuration
	{
		private const string KEY = @"SOFTWARE\PrintShopServer";

		/// <summary>
		/// The settings that the service manager edits, with their defaults.
		/// </summary>
		private static readonly Dictionary<string, int> s_editable = new Dictionary<string, int>
		{
			{ "ThreadCountMin", 1 }, { "ThreadCountMax", 4 }, { "ThreadTTL", 60 }, { "DocumentTTL", 300 },
		};

		private Dictionary<string, object> m_pending = new Dictionary<string, object>();

		private object getStored(string name, object defaultValue)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY))
				return key == null ? defaultValue : key.GetValue(name, defaultValue);
		}

		private int getInt(string name, int defaultValue)
		{
			object value;
			if (m_pending.TryGetValue(name, out value))
				return (int)value;
			return Convert.ToInt32(getStored(name, defaultValue));
		}

		public int GetThreadCountMin() { return getInt("ThreadCountMin", s_editable["ThreadCountMin"]); }
		public int GetThreadCountMax() { return getInt("ThreadCountMax", s_editable["ThreadCountMax"]); }
		public int GetThreadTTL() { return getInt("ThreadTTL", s_editable["ThreadTTL"]); }

		/// <summary>
		/// Seconds a free instance keeps its document open; -1 is infinite.
		/// </summary>
		public int GetDocumentTTL() { return getInt("DocumentTTL", s_editable["DocumentTTL"]); }

		public int GetThreadCountMaxPrint() { return getInt("ThreadCountMaxPrint", 2); }
		public int GetThreadTimeoutSeconds() { return getInt("ThreadTimeoutSeconds", 600); }
		public int GetAwaitingMaidenAssignmentTTL() { return getInt("AwaitingMaidenAssignmentTTL", 60); }
		public int GetInstanceGetTimeoutSeconds() { return getInt("InstanceGetTimeoutSeconds", 60); }
		public int GetWsdlTimeout() { return getInt("WsdlTimeout", 60); }

		public string GetPrintShopWebURL()
		{
			return ((string)getStored("PrintShopWebURL", "http://localhost:8088")).TrimEnd('/');
		}

		public string GetTemporaryFiles()
		{
			return (string)getStored("TemporaryFiles", Path.Combine(Path.GetTempPath(), "PrintShopServer"));
		}

		public string PrintShopWebURL_ActionSoap { get { return CONSTANTS.CONST_PSCOM_SOAPPATH + "/SAction.php"; } }
		public string PrintShopWebURL_SystemSoap { get { return CONSTANTS.CONST_PSCOM_SOAPPATH + "/SSystem.php"; } }
		public string PrintShopWebURL_ActionWsdl { get { return PrintShopWebURL_ActionSoap + "?wsdl"; } }

		public Exception SetThreadCountMinMax(int min, int max)
		{
			if (min < 1 || max < min)
				return new ConfigurationThreadRangeException(string.Format(
					"The minimum number of threads must be at least 1 and no more than the maximum ({0} to {1} was given).", min, max));
			m_pending["ThreadCountMin"] = min;
			m_pending["ThreadCountMax"] = max;
			return null;
		}

		public Exception SetThreadTTL(int seconds)
		{
			if (seconds < 1)
				return new ArgumentException("The redundant thread time-to-live must be at least 1 second.");
			m_pending["ThreadTTL"] = seconds;
			return null;
		}

		public Exception SetDocumentTTL(int seconds)
		{
			if (seconds < -1)
				return new ArgumentException("The document time-to-live must be -1 (infinite) or more seconds.");
			m_pending["DocumentTTL"] = seconds;
			return null;
		}

		/// <summary>
		/// True while a pending value differs from the stored one.
		/// </summary>
		public bool Modified
		{
			get
			{
				foreach (KeyValuePair<string, object> pending in m_pending)
					if (!pending.Value.Equals(Convert.ToInt32(getStored(pending.Key, s_editable[pending.Key]))))
						return true;
				return false;
			}
		}

		public void Save()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
				foreach (KeyValuePair<string, object> pending in m_pending)
					key.SetValue(pending.Key, pending.Value);
			m_pending.Clear();
		}

		public void Reset()
		{
			m_pending.Clear();
		}

		/// <summary>
		/// Removes the stored values of the settings the service manager edits, so they read as
		/// their defaults.
		/// </summary>
		public void ResetDefaults()
		{
			m_pending.Clear();
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
				foreach (string name in s_editable.Keys)
					key.DeleteValue(name, false);
		}
	}
}
