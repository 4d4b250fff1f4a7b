/******************************************/
/*          HTTP Header Utilities         */
/******************************************/

using System;
using System.Text;
using System.Web;

namespace WebSupergoo.ABCUpload6 {
	/// <summary>
	/// Provides basic methods for parsing HTTP requests.
	/// </summary>
	internal class HTTPUtils {

		/// <summary>
		/// Decodes a string based on URL or HTML encoding rules
		/// </summary>
		public static string Decode(string inValue) {
			string txt;
			// URL decoding is tried first; HTML decoding only if URL decoding changed nothing, so
			// the two are never both applied.
			txt = HttpUtility.UrlDecode(inValue, Encoding.ASCII);
			if (inValue != txt) return txt;
			txt = HttpUtility.HtmlDecode(inValue);
			if (inValue != txt) return txt;
			return inValue;
		}

		/// <summary>
		/// Decodes a byte array based on URL or HTML encoding rules
		/// </summary>
		public static string Decode(byte[] inValue, int inCodePage) {
			// A null byte array yields an empty string instead of throwing.
			if (inValue==null) return "";
			return Decode(Encoding.GetEncoding(inCodePage).GetString(inValue));
		}

		
		/// <summary>
		/// Returns the raw form of an uploaded file's posted path
		/// </summary>
		public static string GetRawPath(byte[] inPath, int inCodePage) {
			return Decode(inPath, inCodePage);
		}

		/// <summary>
		/// Returns the URL safe form of an uploaded file's filename
		/// </summary>
		public static string GetURLSafeFileName(byte[] inPath, int inCodePage) {
			string path = Decode(inPath, inCodePage);
			// A Mac path is used whole, since it has no backslash directory to strip; other paths
			// keep only the file name.
			if (IsMacPath(path)) return MakeURLSafeFileName(path);
			return MakeURLSafeFileName(Utilities.FindFileName(path));
		}


		/// <summary>
		/// Returns the Windows safe form of an uploaded file's filename
		/// </summary>
		public static string GetWinSafeFileName(byte[] inPath, int inCodePage) {
			string path = Decode(inPath, inCodePage);
			if (IsMacPath(path)) return MakeMacFileName(path);
			return MakeSafeFileName(Utilities.FindFileName(path));
		}

		/// <summary>
		/// Returns true if the supplied character is alpha-numeric
		/// </summary>
		private static bool IsAlphaNum(char inChar) {
			if (inChar >= 'a' && inChar<= 'z') return true;
			if (inChar >= 'A' && inChar<= 'Z') return true;
			if (inChar >= '0' && inChar<= '9') return true;
			return false;
		}

		
		/// <summary>
		/// Returns true if the supplied path appears to be in MacOS form.
		/// (ie. no drive delimiter with no leading slash or backslash.)
		/// </summary>
		private static bool IsMacPath(string inPath) {
			// A path counts as Mac form when it is non-empty, does not start with a backslash and
			// has no colon.
			if ((inPath != null && inPath.Length > 0) && (inPath[0] != '\\')) return (inPath.IndexOf(':') < 0);
			return false;
		}


		/// <summary>
		/// Returns a filename in MacOS form from the supplied string. 
		/// (ie. Invalid characters replaced with MacOS safe equivalents.)
		/// http://support.microsoft.com/support/kb/articles/Q120/9/39.ASP
		/// </summary>
		private static string MakeMacFileName(string inName) {
			
			int i = 0;
			char[] fileChars = inName.ToCharArray();
			for(i = 0; i < fileChars.Length; i++) {
				switch(fileChars[i]) {
					// Characters that are invalid on Windows are mapped into the private-use range
					// at 0xF000, the form Services for Macintosh uses; control characters move by
					// the same offset.
					case '|': fileChars[i] = '\xF027'; break;
					case '\u00F0': fileChars[i] = '\xF02A'; break;
					case ':': fileChars[i] = '\xF022'; break;
					case '<': fileChars[i] = '\xF023'; break;
					case '>': fileChars[i] = '\xF024'; break;
					case '?': fileChars[i] = '\xF025'; break;
					case '\\': fileChars[i] = '\xF026'; break;
					case '"': fileChars[i] = '\xF020'; break;
					case '*': fileChars[i] = '\xF021'; break;
					case '/': fileChars[i] = '\xF022'; break;
					default: if (fileChars[i] <= 31) fileChars[i] += '\xF000'; break;
				}
			}
			// Only the last character is checked: a trailing space or dot is mapped, since Windows
			// would otherwise drop it.
			if (i > 0) {
				if (fileChars[i-1] == ' ') {
					fileChars[i-1] = '\xF028';
				} else {
					if (fileChars[i-1] == '.') fileChars[i-1] = '\xF029';
				}
			}
			return new string(fileChars);
		}

		/// <summary>
		/// Returns a filename in Windows form from the supplied string.
		/// (ie. Invalid characters replaced with underscores.)
		/// http://support.microsoft.com/support/kb/articles/Q120/9/39.ASP
		/// </summary>
		private static string MakeSafeFileName(string inName) {
			
			int j = 0;
			char[] fileChars = inName.ToCharArray();
			for(j = 0; j < fileChars.Length; j++) {
				switch(fileChars[j]) {
					case '"':
					case '*':
					case '/':
					case ':':
					case '<':
					case '>':
					case '?':
					case '\\':
					case '|':  fileChars[j] = '_'; break;
					default: if (fileChars[j] < ' ') {fileChars[j] = '_';} break; 
				}
			}
			// Trailing dots and spaces are trimmed; a name made only of them becomes an empty
			// string.
			j = fileChars.Length - 1;
			while(j >= 0) {
				if (!(fileChars[j] == '.' || fileChars[j] == ' ')) break;
				j--;
			}
			return new string(fileChars, 0, j + 1);
		}

		/// <summary>
		/// Returns a lower case string with all non-alphanumeric characters replaced with
		/// underscores.
		/// </summary>
		private static string MakeURLSafeFileName(string inName) {
			
			int j = 0;
			char[] fileChars = inName.ToCharArray();
			for(j = 0; j < fileChars.Length; j++) {
				if (IsAlphaNum(fileChars[j])) {
					// Letters are lowercased, digits are kept, '-' and '.' are kept, and
					// everything else becomes '_'. For example "My File.TXT" becomes
					// "my_file.txt".
					fileChars[j] = char.ToLower(fileChars[j]);
					continue;
				}
				if (fileChars[j] == '-' || fileChars[j] == '.') continue;
				fileChars[j] = '_';

			}
			return new string(fileChars);
		}
 
	}
}
