// STAND-IN: not WMI, which this machine lacks. A Win32_Service instance as the service manager (003)
// reads it, from the service table of the ServiceController stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;

namespace System.Management
{
	public class ManagementObject : IDisposable
	{
		readonly string m_path;
		readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

		/// <summary>
		/// path names one instance by its key, as Win32_Service="NAME".
		/// </summary>
		public ManagementObject(string path)
		{
			m_path = path;
		}

		public void Get()
		{
			const string prefix = "Win32_Service=\"";
			string file = m_path.StartsWith(prefix) ? Path.Combine(ServiceController.Folder ?? ".", m_path.Substring(prefix.Length).TrimEnd('"') + ".service") : null;
			if (file == null || !File.Exists(file))
				throw new InvalidOperationException("Not found");
			m_properties["StartName"] = File.ReadAllLines(file)[1];
		}

		public object this[string propertyName]
		{
			get { return m_properties[propertyName]; }
		}

		public void Dispose()
		{
		}
	}
}
