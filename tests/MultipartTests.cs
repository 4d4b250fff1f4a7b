using System;
using System.IO;
using System.Text;
using WebSupergoo.ABCUpload6;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Multipart.Form as DataStore feeds it: the body in chunks, then GetData for the body handed on.
	/// </summary>
	public class MultipartTests
	{
		internal static Multipart.Form Feed(byte[] inBody, int inChunk, bool inDumpFiles, bool inOptimize)
		{
			Multipart.Form form = new Multipart.Form(65001, inDumpFiles, false, inOptimize);
			for (int i = 0; i < inBody.Length; i += inChunk)
			{
				byte[] chunk = new byte[Math.Min(inChunk, inBody.Length - i)];
				Array.Copy(inBody, i, chunk, 0, chunk.Length);
				form.AddData(chunk);
			}
			return form;
		}

		private static string Text(byte[] inData)
		{
			return Encoding.ASCII.GetString(inData);
		}

		private static byte[] Body(string inBoundary, string inFileData)
		{
			return Encoding.ASCII.GetBytes(
				"--" + inBoundary + "\r\nContent-Disposition: form-data; name=\"f\"; filename=\"f.txt\"\r\nContent-Type: text/plain\r\n\r\n" + inFileData + "\r\n" +
				"--" + inBoundary + "\r\nContent-Disposition: form-data; name=\"t\"\r\n\r\nvalue\r\n" +
				"--" + inBoundary + "--\r\n");
		}

		[Fact]
		public void BoundarySplitAcrossTwoCallsIsFound()
		{
			byte[] body = JobTests.FormBody();
			string text = Text(body);
			int split = text.IndexOf("--" + JobTests.Boundary, 10) + 7;
			Multipart.Form form = new Multipart.Form(65001, false, false, false);
			byte[] first = new byte[split];
			byte[] second = new byte[body.Length - split];
			Array.Copy(body, first, split);
			Array.Copy(body, split, second, 0, second.Length);
			form.AddData(first);
			form.AddData(second);

			Assert.Equal(3, form.Count);
			Assert.Equal(text, Text(form.GetData(body.Length)));
		}

		[Fact]
		public void FastPathGivesTheSameFieldsAndDataAsThePlainOne()
		{
			string data = new string('x', 297) + "\r\nend of file";
			byte[] body = Body("----fast7", data);
			// Each chunk size lands the boundary's dashes at another place in a chunk; with 28 the
			// second boundary's dashes end at a chunk's next-to-last byte.
			for (int chunk = 20; chunk < 60; chunk++)
			{
				Multipart.Form fast = Feed(body, chunk, true, true);

				Assert.Equal(2, fast.Count);
				Assert.Equal(data, File.ReadAllText(fast[0].TempFile.Path));
				Assert.Equal("t", fast[1].FieldName);
				Assert.Equal(Text(Feed(body, chunk, false, false).GetData(0)), Text(Feed(body, chunk, false, true).GetData(0)));
			}
		}

		[Fact]
		public void BoundaryLongerThan32BytesIsParsed()
		{
			byte[] body = Body("----" + new string('b', 60), "data -- with dashes");
			Multipart.Form form = Feed(body, 23, false, false);

			Assert.Equal(2, form.Count);
			Assert.Equal("multipart/form-data; boundary=----" + new string('b', 60), form.ContentType);
			Assert.Equal(Text(body), Text(form.GetData(body.Length)));
		}

		[Fact]
		public void BodyThatIsNotMultipartComesBackAsReceived()
		{
			byte[] body = Encoding.ASCII.GetBytes("name=value&other=a+b");
			Multipart.Form form = Feed(body, 7, true, true);

			Assert.False(form.IsMultipart);
			Assert.Equal(Text(body), Text(form.GetData(0)));
		}

		[Fact]
		public void SpoolingReplacesFileDataWithTheTempFilePath()
		{
			byte[] body = Body("-----spool", "the file data");
			Multipart.Form spooled = Feed(body, 40, true, true);
			string data = Text(spooled.GetData(0));

			Assert.Contains("Uploaded File At:" + spooled[0].TempFile.Path + "\r\n", data);
			Assert.DoesNotContain("the file data", data);
			Assert.Contains("the file data", Text(Feed(body, 40, false, true).GetData(0)));
		}
	}
}
