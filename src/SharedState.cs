using System;
using System.Collections;

namespace WebSupergoo.ABCUpload6
{
	/// <summary>
	/// The process-wide table of upload states, keyed by ID. Every member locks the table, and
	/// states that StateInfo reports as expired are dropped whenever it is read.
	/// </summary>
	internal class SharedState
	{
		private static Hashtable	sStates;

		static SharedState()
		{
			sStates = new Hashtable();
		}

		/// <summary>
		/// Stores a new state under inID, in place of any older one.
		/// </summary>
		public static StateInfo Create(int inID)
		{
			StateInfo state = NewState(inID);

			lock (sStates.SyncRoot)
			{
				sStates[inID] = state;
			}
			return state;
		}

		/// <summary>
		/// An ID that is not stored, such as one polled before its upload begins, gets a new state
		/// that is not stored either.
		/// </summary>
		public static StateInfo Find(int inID)
		{
			lock (sStates.SyncRoot)
			{
				DropExpired();
				StateInfo state = (StateInfo)sStates[inID];

				return (state != null) ? state : NewState(inID);
			}
		}

		public static int[] GetIDs()
		{
			lock (sStates.SyncRoot)
			{
				DropExpired();
				int[] ids = new int[sStates.Count];

				sStates.Keys.CopyTo(ids,0);
				return ids;
			}
		}

		public static int GetNewID()
		{
			lock (sStates.SyncRoot)
			{
				int id = Progress.UniqueID();

				while (sStates.ContainsKey(id))
				{
					id = Progress.UniqueID();
				}
				return id;
			}
		}

		private static void DropExpired()
		{
			ArrayList expired = new ArrayList();

			foreach (DictionaryEntry entry in sStates)
			{
				if (((StateInfo)entry.Value).Expired())
				{
					expired.Add(entry.Key);
				}
			}
			foreach (object key in expired)
			{
				sStates.Remove(key);
			}
		}

		private static StateInfo NewState(int inID)
		{
			return new StateInfo(inID, Settings.Current.Notes.Connecting, Settings.Current.Advanced.ChunkSize);
		}
	}
}
