/*
 * Writes entries to the Windows event log under a source named in resources, creating that source
 * and its log, with overwrite and 5120 KB size settings, only when the source does not exist yet.
 */
using System.Diagnostics;
using PsmLibrary.Resources;

namespace PsmLibrary.Monitoring
{
	public class EventLogManager
	{
		public EventLogManager()	{	}

		private void initialize()
		{
			if(!EventLog.SourceExists(RES_EventLog.EventLogSource))
			{
				EventLog.CreateEventSource(RES_EventLog.EventLogSource, RES_EventLog.EventLogName);
				EventLog eventLog = new EventLog();
				eventLog.Source = RES_EventLog.EventLogSource;
				eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 30);
				eventLog.MaximumKilobytes = 5120;
			}
		}

		public void Write(string message, int type, int eventId)
		{
			initialize();
			// The caller's int is cast straight to EventLogEntryType.
			EventLog.WriteEntry
				(RES_EventLog.EventLogSource, message, (EventLogEntryType)type, eventId);
		}
	}
}
