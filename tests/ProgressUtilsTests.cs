using System.IO;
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
		public void DumpPathGivesTheFormOfTheDumpedFile()
		{
			string dump = Path.Combine(JobTests.NewFolder(), "dump.txt");
			File.WriteAllBytes(dump, JobTests.FormBody());
			// The test web.config names "dump" as the dumpPath query field.
			string result = AspNetHost.Current.Post("dump=" + dump, "", new byte[0], 10, c => {
				ProgressUtils.DoUpload(new ProgressModule(), c.ApplicationInstance, SharedState.Create(803), Settings.Current, c.Request.QueryString[Settings.Current.QueryFields.DumpPath]);
				Multipart.Form form = (Multipart.Form)c.Items[Multipart.Form.KeyName];
				return form.Count + "|" + form[1].FieldName + "|" + File.ReadAllText(form[2].TempFile.Path);
			});
			Assert.Equal("3|note|" + JobTests.DataB, result);
		}
	}
}
