using System;
using System.IO;
using System.Text;
using System.Web;
using WebSupergoo.ABCUpload6;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Upload and UploadedFile inside a request of the live application.
	/// </summary>
	public class UploadTests
	{
		[Fact]
		public void SaveWritesABodyThatIsNotMultipart()
		{
			string result = AspNetHost.Current.Post("", "application/octet-stream", Encoding.ASCII.GetBytes("raw body, not multipart"), 5, c => {
				string path = JobTests.NewFolder() + "\\raw.bin";
				JobTests.NewUpload(c).Save(path);
				return File.ReadAllText(path);
			});
			Assert.Equal("raw body, not multipart", result);
		}

		/// <summary>
		/// A stream that gives at most three bytes a read, as a network stream may.
		/// </summary>
		private class Trickle : MemoryStream
		{
			public Trickle(byte[] inData) : base(inData) {}

			public override int Read(byte[] inBuffer, int inOffset, int inCount)
			{
				return base.Read(inBuffer, inOffset, Math.Min(inCount, 3));
			}
		}

		[Fact]
		public void StreamThatGivesFewBytesAReadIsCopiedAndReadWhole()
		{
			byte[] text = Encoding.ASCII.GetBytes("a body that arrives three bytes at a time");
			string path = Path.Combine(JobTests.NewFolder(), "copy.bin");
			FileUtils.WriteDataToFile(path, true, new Trickle(text));
			Assert.Equal(text, File.ReadAllBytes(path));

			Trickle moved = new Trickle(text);
			moved.Position = 5;
			Assert.Equal(Encoding.ASCII.GetString(text), Utilities.StreamToString(moved, 65001));
			Assert.Equal(5, moved.Position);
		}

		[Fact]
		public void DisposeDeletesTheSpooledFiles()
		{
			string result = AspNetHost.Current.Post("", JobTests.ContentType, JobTests.FormBody(), 37, c => {
				Multipart.Form form = JobTests.Spool(c, SharedState.Create(1001));
				string first = form[0].TempFile.Path;
				string second = form[2].TempFile.Path;
				bool spooled = File.Exists(first) && File.Exists(second);
				JobTests.NewUpload(c, form).Dispose();
				return spooled + "|" + File.Exists(first) + "|" + File.Exists(second);
			});
			Assert.Equal("True|False|False", result);
		}

		[Fact]
		public void SaveAsWithOverwriteOffLeavesAnExistingFile()
		{
			string result = AspNetHost.Current.Post("", JobTests.ContentType, JobTests.FormBody(), 37, c => {
				Multipart.Form form = JobTests.Spool(c, SharedState.Create(1002));
				string path = JobTests.NewFolder() + "\\a.txt";
				File.WriteAllText(path, "older");
				Upload upload = JobTests.NewUpload(c, form);
				upload.Overwrite = false;
				string thrown = "no exception";
				try { new UploadedFile(upload, form[0]).SaveAs(path); } catch (IOException) { thrown = "IOException"; }
				return thrown + "|" + File.ReadAllText(path);
			});
			Assert.Equal("IOException|older", result);
		}

		[Fact]
		public void PostedFileIsSavedAndNamed()
		{
			string result = AspNetHost.Current.Post("", JobTests.ContentType, JobTests.FormBody(), 37, c => {
				UploadedFile file = new UploadedFile(JobTests.NewUpload(c), c.Request.Files["second"]);
				string dir = JobTests.NewFolder();
				file.SaveAs(dir + "\\" + file.FileName);
				return file.FileName + "|" + file.ContentType + "|" + file.ContentLength + "|" + File.ReadAllText(Path.Combine(dir, "b.bin"));
			});
			Assert.Equal("b.bin|application/octet-stream|" + JobTests.DataB.Length + "|" + JobTests.DataB, result);
		}

		[Fact]
		public void VirtualPathIsMappedUnderTheApplication()
		{
			string result = AspNetHost.Current.Post("", JobTests.ContentType, JobTests.FormBody(), 37, c => {
				Multipart.Form form = JobTests.Spool(c, SharedState.Create(1003));
				Directory.CreateDirectory(c.Server.MapPath("/saved/"));
				new UploadedFile(JobTests.NewUpload(c, form), form[0]).SaveAs("/saved/first.txt");
				return File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "saved", "first.txt"));
			});
			Assert.Equal(JobTests.DataA, result);
		}
	}
}
