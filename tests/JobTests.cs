using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using WebSupergoo.ABCUpload6;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// One test a job, each inside a request of the live application.
	/// </summary>
	public class JobTests
	{
		internal const string Boundary = "----------Part7d1x";
		internal const string ContentType = "multipart/form-data; boundary=" + Boundary;
		internal static readonly string DataA = string.Concat(System.Linq.Enumerable.Repeat("line of text -- with dashes\r\n", 12));
		internal const string DataB = "\u0001binary\r\n\r\ndata";

		internal static byte[] FormBody()
		{
			return Encoding.ASCII.GetBytes(
				"--" + Boundary + "\r\nContent-Disposition: form-data; name=\"first\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\n" + DataA + "\r\n" +
				"--" + Boundary + "\r\nContent-Disposition: form-data; name=\"note\"\r\n\r\nhello\r\n" +
				"--" + Boundary + "\r\nContent-Disposition: form-data; name=\"second\"; filename=\"C:\\dir\\b.bin\"\r\nContent-Type: application/octet-stream\r\n\r\n" + DataB + "\r\n" +
				"--" + Boundary + "--\r\n");
		}

		/// <summary>
		/// Runs the module's upload loop over the request, as ProgressModule does past the licence check.
		/// </summary>
		internal static Multipart.Form Spool(HttpContext inContext, StateInfo inState, string inDumpPath = null)
		{
			ProgressUtils.DoUpload(new ProgressModule(), inContext.ApplicationInstance, inState, Settings.Current, inDumpPath);
			return (Multipart.Form)inContext.Items[Multipart.Form.KeyName];
		}

		/// <summary>
		/// An Upload of the request made without its gated constructor; inForm is the module's form.
		/// </summary>
		internal static Upload NewUpload(HttpContext inContext, Multipart.Form inForm = null)
		{
			Upload upload = (Upload)FormatterServices.GetUninitializedObject(typeof(Upload));
			upload.CodePage = 65001;
			upload.Overwrite = true;
			typeof(Upload).GetField("mContext", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(upload, inContext);
			typeof(Upload).GetField("mForm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(upload, inForm);
			return upload;
		}

		internal static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void ModuleAndUploadRefuseWithoutValidSerial()
		{
			string result = AspNetHost.Current.Post("UploadID=4242", ContentType, FormBody(), 64, c => {
				StateInfo state = SharedState.Find(4242);
				string upload = "made";
				try { new Upload(); } catch (Exception e) { upload = e.Message; }
				return state.Note + "|" + state.Finished + "|" + upload;
			});
			Assert.Equal("An error occurred. No valid serial is configured.|True|No valid serial is configured.", result);
		}

		[Fact]
		public void DoUploadSpoolsEachFileAndHandsOnTheForm()
		{
			string result = AspNetHost.Current.Post("", ContentType, FormBody(), 37, c => {
				StateInfo state = SharedState.Create(77);
				Multipart.Form form = Spool(c, state);
				return state.BytesDone + "/" + state.BytesTotal + "|" + state.Note + "|" + form.Count + "|"
					+ File.ReadAllText(form[0].TempFile.Path) + "|" + form[1].FieldName + (form[1].TempFile == null) + "|" + File.ReadAllText(form[2].TempFile.Path) + "|" + c.Request.Form["note"];
			});
			int length = FormBody().Length;
			Assert.Equal(length + "/" + length + "|Finishing...|3|" + DataA + "|noteTrue|" + DataB + "|hello", result);
		}

		[Fact]
		public void SaveAsWritesEachFileUnderItsName()
		{
			string result = AspNetHost.Current.Post("", ContentType, FormBody(), 37, c => {
				Multipart.Form form = Spool(c, SharedState.Create(78));
				string dir = NewFolder();
				string saved = "";
				foreach (int i in new int[] {0, 2})
				{
					UploadedFile file = new UploadedFile(NewUpload(c), form[i]);
					file.SaveAs(dir + "\\" + file.FileName);
					saved += file.FileName + "=" + File.ReadAllText(Path.Combine(dir, file.FileName)) + "|";
				}
				return saved;
			});
			Assert.Equal("a.txt=" + DataA + "|b.bin=" + DataB + "|", result);
		}
	}
}
