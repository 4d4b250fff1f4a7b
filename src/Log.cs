using System.Collections;
using System.Diagnostics;
using System.Reflection;

namespace WebSupergoo.ABCUpload6
{
	internal class Log
	{
		/// <summary>
		/// Returns the list of items already sent to the event log. This allows only 
		/// unique events to be sent to the log, and also prevents huge numbers of
		/// entries.
		/// </summary>
		private static ArrayList	sErrorList;
		/// <summary>
		/// Returns the cached EventLog object.
		/// </summary>
		private static EventLog		sEventLog;

		static Log()
		{
			sEventLog = null;
			sErrorList = new ArrayList();
		}

		private static EventLog GetEventLog()
		{
			// The source is created on first use; creating it needs rights the process may lack,
			// and any failure surfaces through WriteEntry's catch.
			if (sEventLog == null)
			{
				string appName = Assembly.GetExecutingAssembly().GetName().Name;
				if (!EventLog.SourceExists(appName))
				{
					EventLog.CreateEventSource(appName, "Application");
				}
				sEventLog = new EventLog("Application", ".", appName);
			}
			return sEventLog;
		}

		/// <summary>
		/// Log an error to the system event log.
		/// </summary>
		public static void Error(string inMsg)
		{
			WriteEntry(inMsg, EventLogEntryType.Error);
		}

		/// <summary>
		/// Log an exception to the system event log.
		/// </summary>
		public static void ExceptionDetails(System.Exception e)
		{
			try
			{
				// Formatting is inside the try so a missing source or stack trace cannot escape
				// the logger.
				string msg = string.Format("{0} threw exception '{1}'.\r\n\r\n{2}", e.Source, e.Message, e.StackTrace);
				WriteEntry(msg, EventLogEntryType.Error);
			}
			catch {}
		}

		/// <summary>
		/// Log a success to the system event log.
		/// </summary>
		public static void Success(string inMsg)
		{
			WriteEntry(inMsg, EventLogEntryType.SuccessAudit);
		}

		/// <summary>
		/// Write a message to the event log, but only do so if 
		/// this message is not already in it (or in ErrorList).
		/// </summary>
		public static void UniqueError(string inMsg)
		{
			UniqueError(inMsg, "");
		}

		public static void UniqueError(string inUniqueMsg, string inDescription)
		{
			// The cap is checked before adding, so up to sixteen distinct messages are logged; the
			// sixteenth also triggers the closing notice, after which nothing more is written. The
			// list is shared by all request threads, so it is checked and added to under its lock.
			lock (sErrorList.SyncRoot)
			{
			if (sErrorList.Count <= 15 && !sErrorList.Contains(inUniqueMsg))
			{
				// The key is the unique part only, so the same message with different descriptions
				// is still logged once.
				sErrorList.Add(inUniqueMsg);
				Error(inUniqueMsg + inDescription);

				if (sErrorList.Count > 15)
				{
					Error("Many errors have been raised. To avoid cluttering the Event Log no more will be recorded.");
				}
			}
			}
		}

		/// <summary>
		/// Write the message to the system event log.
		/// </summary>
		private static void WriteEntry(string inMsg, EventLogEntryType inType)
		{
			// Logging failures are swallowed so that reporting an error can never raise a new one.
			try
			{
				GetEventLog().WriteEntry(inMsg, inType);
			}
			catch {}
		}
	}
}
