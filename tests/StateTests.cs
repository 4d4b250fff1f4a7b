using System;
using System.Linq;
using System.Reflection;
using WebSupergoo.ABCUpload6;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// StateInfo's progress, SharedState's table, and the settings that both read.
	/// </summary>
	public class StateTests
	{
		[Fact]
		public void PercentDoneStaysUnder100UntilFinishedWithAllBytes()
		{
			StateInfo state = new StateInfo(1, "", 8192);
			state.SetState(50, 100);
			Assert.Equal(47, state.PercentDone());
			state.SetState(100, 100);
			Assert.Equal(95, state.PercentDone());
			state.Finished = true;
			Assert.Equal(100, state.PercentDone());

			StateInfo stopped = new StateInfo(2, "", 8192);
			stopped.SetState(99, 100);
			stopped.Finished = true;
			Assert.Equal(94, stopped.PercentDone());
		}

		[Fact]
		public void SharedStateStoresOnlyCreatedStatesUntilTheyExpire()
		{
			string result = AspNetHost.Current.Post("", "", new byte[0], 10, c => {
				StateInfo unknown = SharedState.Find(901);
				bool unknownStored = SharedState.GetIDs().Contains(901);
				StateInfo created = SharedState.Create(902);
				bool createdFound = SharedState.Find(902) == created && SharedState.GetIDs().Contains(902);
				typeof(StateInfo).GetField("mTouchTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(created, DateTime.Now.AddSeconds(-61));
				bool expiredStored = SharedState.GetIDs().Contains(902);
				return unknown.Note + "|" + unknownStored + "|" + createdFound + "|" + expiredStored + "|" + (SharedState.Find(902) == created);
			});
			Assert.Equal("Connecting...|False|True|False|False", result);
		}

		[Fact]
		public void SettingsKeyOverridesItsDefaultUnlessItDoesNotParse()
		{
			// The test web.config sets chunkSize "8k" and enableProgressBar "yes", which do not
			// parse, and dumpPath and the uploadStopped note, which do.
			string result = AspNetHost.Current.Post("", "", new byte[0], 10, c =>
				Settings.Current.Advanced.ChunkSize + "|" + Settings.Current.Advanced.EnableProgressBar + "|" + Settings.Current.QueryFields.DumpPath + "|" + Settings.Current.Notes.UploadStopped);
			Assert.Equal("8192|True|dump|Stopped.", result);
		}
	}
}
