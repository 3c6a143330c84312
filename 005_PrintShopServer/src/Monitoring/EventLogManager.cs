/*
 * Keeps one EventLog bound to the service's event source and sends every message through Write,
 * which tags the entry with an EventId number and rebuilds the EventLog if the source vanished.
 * The constructor prepares the source, logs a first-init entry into an empty log and re-raises
 * system EntryWritten notifications to its own subscribers. ServiceStartup and ServiceShutdown
 * bracket a run with marker entries so the next start can tell whether the last run ended cleanly.
 * The other methods only compose text (braced Guid, leader text, exception dump) and choose entry
 * type and EventId.
 */
using System;
using PrintShopServer.Resources;
using System.Diagnostics;

namespace PrintShopServer.Monitoring
{
	public class EventLogManager
	{
		private EntryWrittenEventHandler entryWritten;
		public event EntryWrittenEventHandler EntryWritten
		{
			add
			{
				this.entryWritten += value;
			}
			remove
			{
				this.entryWritten -= value;
			}
		}
		/// <summary>
		/// Re-raises the system notification with this manager as sender; with no subscribers
		/// nothing happens.
		/// </summary>
		private void logBook_EntryWritten(object sender, EntryWrittenEventArgs e)
		{
			if (this.entryWritten != null)
				this.entryWritten(this, e);
		}

		public EventLogManager()
		{
			this.initialize();

			// A log with no entries at all is taken as a first run; this needs logBook, so
			// initialize must come first.
			if (this.logBook.Entries.Count == 0)
				this.logBook.WriteEntry(RES_EventLog.Info_FirstInit, EventLogEntryType.Information);

			this.logBook.EnableRaisingEvents = true;
			this.logBook.EntryWritten += new EntryWrittenEventHandler(logBook_EntryWritten);
		}

		private EventLog logBook;
		public EventLog LogBook
		{
			get
			{
				return this.logBook;
			}
		}

		/// <summary>
		/// Sets overwrite-as-needed and a size cap of 5 &lt;&lt; 10 = 5120 KB only when it creates
		/// the source; an existing log keeps whatever settings it has.
		/// </summary>
		private void initialize()
		{
			if (!(EventLog.SourceExists(RES_EventLog.EventLogSource)))
			{
				EventLog.CreateEventSource(RES_EventLog.EventLogSource, RES_EventLog.EventLogName);
				this.logBook = new EventLog();
				this.logBook.Source = RES_EventLog.EventLogSource;
				this.logBook.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 30);
				this.logBook.MaximumKilobytes = 5 << 10;//5 megabyte
			}
			else
			{
				this.logBook = new EventLog();
				this.logBook.Source = RES_EventLog.EventLogSource;
			}
		}

		public void Write(string message, EventLogEntryType type, EventId eventId)
		{
			// Builds the EventLog again only when its source was removed while the service runs,
			// and so recreates the source.
			if (!EventLog.SourceExists(RES_EventLog.EventLogSource))
				initialize();
			this.logBook.WriteEntry(message, type, (int)eventId);
		}

		/// <summary>
		/// Walks the log newest-first and stops at the first startup or shutdown marker, matched by
		/// InstanceId. Newest marker Shutdown gives Ok; newest marker Startup means the last run
		/// never wrote its shutdown entry and gives LastShutdownFailed plus a warning. A missing
		/// source or empty log gives Ok.
		/// </summary>
		public StartupResult ServiceStartup()
		{
			StartupResult result = StartupResult.Ok;

			if (EventLog.SourceExists(RES_EventLog.EventLogSource))
			{
				EventLog logBook = new EventLog();
				logBook.Source = RES_EventLog.EventLogSource;
				if (logBook.Entries.Count > 0)
				{
					for (int i = logBook.Entries.Count - 1; i >= 0; i--)
					{
						EventLogEntry logEntry = logBook.Entries[i];
						if ((EventId)(logEntry.InstanceId) == EventId.PSS_ServiceStartup)
						{
							result = StartupResult.LastShutdownFailed;
							break;
						}
						else if ((EventId)(logEntry.InstanceId) == EventId.PSS_ServiceShutdown)
						{
							break;
						}
					}
				}
				// The local logBook shadows the field; only this scan copy is disposed.
				logBook.Dispose();
			}

			if (result == StartupResult.LastShutdownFailed)
				this.Write(RES_EventLog.Warn_LastShutdownFailed, EventLogEntryType.Warning, EventId.PSS_ServiceStartup);

			// This entry is the marker the next ServiceStartup looks for; it must follow the scan,
			// or the scan would always find it first.
			this.Write(RES_EventLog.Info_Startup, EventLogEntryType.Information, EventId.PSS_ServiceStartup);

			return result;
		}

		public void ServiceShutdown()
		{
			this.Write(RES_EventLog.Info_Shutdown, EventLogEntryType.Information, EventId.PSS_ServiceShutdown);
		}

		public void PsmInstanceCreate(Guid id)
		{
			this.Write("PrintShop Mail Instance created.\r\nID: " + id.ToString("B"), EventLogEntryType.Information, EventId.PSS_PsmInstanceCreate);
		}

		public void PsmInstanceDestroy(Guid id)
		{
			this.Write("PrintShop Mail Instance destroyed.\r\nID: " + id.ToString("B"), EventLogEntryType.Information, EventId.PSS_PsmInstanceDestroy);
		}

		public void PsmInstanceException(Guid id, string leaderText, Exception e)
		{
			PsmInstanceException(id, leaderText, e, false);
		}

		public void PsmInstanceException(Guid id, string leaderText, Exception e, bool asWarningInSteadOfError)
		{
			// The flag only switches the entry type between Warning and Error; the EventId is
			// PSS_Exception either way.
			this.Write("PrintShop Mail Instance Exception.\r\nID: " + id.ToString("B") + "\r\n\r\n" + leaderText + "\r\n\r\nException:\r\n" + e.ToString(),
				asWarningInSteadOfError ? EventLogEntryType.Warning : EventLogEntryType.Error, EventId.PSS_Exception);
		}

		public void PsmInstanceWrite(Guid instanceId, string message, EventLogEntryType type, EventId eventId)
		{
			this.Write("PrintShop Mail Instance.\r\nID: " + instanceId.ToString("B") + "\r\n\r\n" + message, type, eventId);
		}

		public void PswClientCreate(Guid id)
		{
			this.Write("PrintShop Webclient created.\r\nID: " + id.ToString("B"), EventLogEntryType.Information, EventId.PSS_PsmInstanceCreate);
		}

		public void PswClientDestroy(Guid id)
		{
			this.Write("PrintShop Webclient destroyed.\r\nID: " + id.ToString("B"), EventLogEntryType.Information, EventId.PSS_PsmInstanceDestroy);
		}

		public void PswClientException(Guid id, string leaderText, Exception e)
		{
			PswClientException(id, leaderText, e, false);
		}

		public void PswClientException(Guid id, string leaderText, Exception e, bool asWarningInSteadOfError)
		{
			this.Write("PrintShop Webclient Exception.\r\nID: " + id.ToString("B") + "\r\n\r\n" + leaderText + "\r\n\r\nException:\r\n" + e.ToString(),
				asWarningInSteadOfError ? EventLogEntryType.Warning : EventLogEntryType.Error, EventId.PSS_Exception);
		}

		public void PswClientWrite(Guid clientId, string message, EventLogEntryType type, EventId eventId)
		{
			this.Write("PrintShop Webclient.\r\nID: " + clientId.ToString("B") + "\r\n\r\n" + message, type, eventId);
		}

		public void WriteException(string leaderText, Exception e)
		{
			WriteException(leaderText, e, EventLogEntryType.Error);
		}

		public void WriteException(string leaderText, Exception e, EventLogEntryType type)
		{
			this.Write(leaderText + "\r\n\r\nException:\r\n" + e.ToString(), type, EventId.PSS_Exception);
		}
	}
}
