using System.IO;
using System.Linq;
using System.Text;
using WebSupergoo.ABCUpload6;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Mac uploads, spooled by the module's form and read through UploadedFile. Saving the resource
	/// fork and info needs NTFS named streams through kernel32, which these machines lack, so that
	/// step is left untested.
	/// </summary>
	public class MacBinaryTests
	{
		private static Multipart.Form Upload(byte[] inFile)
		{
			byte[] head = Encoding.ASCII.GetBytes("--" + JobTests.Boundary + "\r\nContent-Disposition: form-data; name=\"mac\"; filename=\"report\"\r\nContent-Type: application/x-macbinary\r\n\r\n");
			byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + JobTests.Boundary + "--\r\n");
			return MultipartTests.Feed(head.Concat(inFile).Concat(tail).ToArray(), 64, true, true);
		}

		/// <summary>
		/// A 128-byte header of type "PDF " and creator "CARO", the data fork, padding to 128 bytes
		/// when inPadded, then a valid 50-byte resource fork: its data at 16, its map at 20.
		/// </summary>
		private static byte[] MacBinaryFile(byte[] inData, bool inPadded)
		{
			byte[] header = new byte[128];
			Encoding.ASCII.GetBytes("PDF CARO").CopyTo(header, 0x41);
			SuperStream.OSTypeToBytes((uint)inData.Length).CopyTo(header, 0x53);
			SuperStream.OSTypeToBytes(50).CopyTo(header, 0x57);
			byte[] rez = new byte[50];
			SuperStream.OSTypeToBytes(16).CopyTo(rez, 0);
			SuperStream.OSTypeToBytes(20).CopyTo(rez, 4);
			SuperStream.OSTypeToBytes(4).CopyTo(rez, 8);
			SuperStream.OSTypeToBytes(30).CopyTo(rez, 12);
			byte[] padding = new byte[inPadded ? 128 - inData.Length % 128 : 0];
			return header.Concat(inData).Concat(padding).Concat(rez).ToArray();
		}

		[Fact]
		public void MacBinaryIsRecognisedAndItsDataForkSaved()
		{
			byte[] data = Encoding.ASCII.GetBytes(new string('d', 300));
			// Unpadded, the resource fork is found by the scan past the data fork.
			foreach (bool padded in new bool[] {true, false})
			{
				Multipart.Form form = Upload(MacBinaryFile(data, padded));
				Assert.Equal("PDF", new UploadedFile(JobTests.NewUpload(null), form[0]).FileExtension);

				MacBinary mac = new MacBinary();
				mac.SetData(new SuperStream(form[0].TempFile.FileStream), "application/x-macbinary");
				MacFile file = new MacFile(mac);
				file.SetStreams(false);
				string path = Path.Combine(JobTests.NewFolder(), "report.pdf");
				file.Save(path);
				Assert.Equal(data, File.ReadAllBytes(path));
			}
		}

		private static byte[] Word(int inValue)
		{
			return new byte[] {(byte)(inValue >> 8), (byte)inValue};
		}

		[Fact]
		public void ResourceIsFoundByTypeAndID()
		{
			// Data at 16: "icon", then "second body" at 8. The map ends the fork: its type list at 28
			// holds "ICN#" and "TEXT", one reference each (IDs 128 and 200), and no names.
			byte[] data = SuperStream.OSTypeToBytes(4).Concat(Encoding.ASCII.GetBytes("icon")).Concat(SuperStream.OSTypeToBytes(11)).Concat(Encoding.ASCII.GetBytes("second body")).ToArray();
			byte[] map = new byte[24].Concat(Word(28)).Concat(Word(70)).Concat(Word(1))
				.Concat(Encoding.ASCII.GetBytes("ICN#")).Concat(Word(0)).Concat(Word(18))
				.Concat(Encoding.ASCII.GetBytes("TEXT")).Concat(Word(0)).Concat(Word(30))
				.Concat(Word(128)).Concat(Word(0xFFFF)).Concat(SuperStream.OSTypeToBytes(0)).Concat(new byte[4])
				.Concat(Word(200)).Concat(Word(0xFFFF)).Concat(SuperStream.OSTypeToBytes(0x20000008)).Concat(new byte[4]).ToArray();
			byte[] rez = new uint[] {16, 16 + (uint)data.Length, (uint)data.Length, (uint)map.Length}.SelectMany(SuperStream.OSTypeToBytes).Concat(data).Concat(map).ToArray();
			RezFork fork = new RezFork();
			fork.SetData(new SuperStream(new MemoryStream(rez)));
			string found = "";
			foreach (string type in new string[] {"ICN#", "TEXT"})
			{
				int at, length;
				fork.GetRezByID(SuperStream.StringToOSType(type), type == "TEXT" ? (ushort)200 : (ushort)128, out at, out length);
				found += Encoding.ASCII.GetString(rez, at, length) + "|";
			}
			Assert.True(fork.IsOK());
			Assert.Equal("icon|second body|", found);
		}

		[Fact]
		public void FileThatIsNotMacBinaryIsSavedAsItCame()
		{
			byte[] text = Encoding.ASCII.GetBytes(new string('t', 200));
			Multipart.Form form = Upload(text);
			UploadedFile file = new UploadedFile(JobTests.NewUpload(null, form), form[0]);
			Assert.Equal("", file.FileExtension);

			string path = JobTests.NewFolder() + "\\report";
			file.SaveAs(path);
			Assert.Equal(text, File.ReadAllBytes(path));
		}
	}
}
