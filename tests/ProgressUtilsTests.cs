using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using WebSupergoo.ABCUpload6;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// The module's upload loop, ProgressUtils.DoUpload, inside a request of the live application.
	/// </summary>
	public class ProgressUtilsTests
	{
		private static string Outcome(HttpContext inContext, StateInfo inState)
		{
			Multipart.Form form = JobTests.Spool(inContext, inState);
			return inState.Note + "|" + inState.BytesDone + "|" + (form == null ? "no form" : form.Count + " fields");
		}

		[Fact]
		public void BodyOverMaxRequestLengthIsNotRead()
		{
			// The test web.config sets httpRuntime maxRequestLength to 1 KB.
			string result = AspNetHost.Current.Post("", JobTests.ContentType, new byte[2000], 100, c => Outcome(c, SharedState.Create(801)));
			Assert.Equal("Upload size is greater than the maximum allowed...|0|no form", result);
		}

		[Fact]
		public void ClientThatStopsSendingEndsWithUploadStopped()
		{
			byte[] body = JobTests.FormBody();
			string result = AspNetHost.Current.Post("", JobTests.ContentType, body, 37, c => Outcome(c, SharedState.Create(802)), body.Length + 100);
			// The test web.config sets the uploadStopped note to "Stopped.".
			Assert.Equal("Stopped.|" + body.Length + "|no form", result);
		}

		[Fact]
		public void DumpPathGivesTheFormOfADumpedFileInTheTempFolderOnly()
		{
			string folder = JobTests.NewFolder();
			string outside = Path.Combine(JobTests.NewFolder(), "dump.txt");
			File.WriteAllBytes(Path.Combine(folder, "dump.txt"), JobTests.FormBody());
			File.WriteAllBytes(outside, JobTests.FormBody());
			// The test web.config names "dump" as the dumpPath query field.
			string result = "";
			foreach (string dump in new string[] {"dump.txt", outside})
			{
				result += AspNetHost.Current.Post("dump=" + dump + "&temp=" + folder, "", new byte[0], 10, c => {
					TempFile.SetTempPath(c.Request.QueryString["temp"], false);
					Multipart.Form form = JobTests.Spool(c, SharedState.Create(803), c.Request.QueryString[Settings.Current.QueryFields.DumpPath]);
					return form.Count + "|" + c.Request.Form["note"] + "|" + File.ReadAllText(form[2].TempFile.Path) + "|";
				});
			}
			Assert.Equal("3|hello|" + JobTests.DataB + "|!The dump path lies outside the temporary folder.", result);
		}

		[Fact]
		public void FailedWriteToASpooledFileIsRaised()
		{
			string result = AspNetHost.Current.Post("", "", new byte[0], 10, c => {
				byte[] body = JobTests.FormBody();
				int head = Encoding.ASCII.GetString(body).IndexOf("\r\n\r\n") + 4;
				DataStore data = new DataStore();
				data.Init(Settings.Current, 65001);
				// The first part's headers go to the background thread, which opens the part's temp file.
				data.Add(body.Take(head).ToArray());
				Multipart.Form form = (Multipart.Form)typeof(DataStore).GetField("mForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(data);
				for (int i = 0; i < 500 && (form.Count == 0 || form[0].TempFile == null); i++) Thread.Sleep(10);
				form[0].TempFile.FileStream.Dispose();
				data.Add(body.Skip(head).ToArray());
				try { data.GetUploadData(body.Length); } catch (ObjectDisposedException) { return "raised"; }
				return "not raised";
			});
			Assert.Equal("raised", result);
		}
	}
}
