using System.Text;
using WebSupergoo.ABCUpload6;
using Xunit;

namespace BackEnd.Tests
{
	public class HTTPUtilsTests
	{
		private static byte[] Bytes(string inText)
		{
			return Encoding.UTF8.GetBytes(inText);
		}

		[Fact]
		public void PostedNamesGiveTheNamesThatTheCodeDefines()
		{
			// A Windows path keeps its file name, with characters Windows refuses made "_".
			Assert.Equal("my file_.txt", HTTPUtils.GetWinSafeFileName(Bytes("C:\\dir\\my file?.txt"), 65001));
			Assert.Equal("my_file.txt", HTTPUtils.GetURLSafeFileName(Bytes("C:\\dir\\My File.TXT"), 65001));
			// A Mac name (no colon) is kept whole, with "/" and a trailing dot mapped to private-use characters.
			Assert.Equal("a\uF022b.\uF029", HTTPUtils.GetWinSafeFileName(Bytes("a/b.."), 65001));
			Assert.Equal("a_b.txt", HTTPUtils.GetURLSafeFileName(Bytes("a/b.txt"), 65001));
			// A URL-encoded name is decoded first.
			Assert.Equal("my file.txt", HTTPUtils.GetRawPath(Bytes("my%20file.txt"), 65001));
			Assert.Equal("my_file.txt", HTTPUtils.GetURLSafeFileName(Bytes("My%20File.txt"), 65001));
		}
	}
}
