/******************************************/
/*    Services for Macintosh File Types   */
/******************************************/
using System;
using System.Collections;
using Microsoft.Win32;

namespace WebSupergoo.ABCUpload6 {
	/// <summary>
	/// Provides information about inferring MIME types from Macintosh file types and creators. 
	/// </summary>
	internal class MacFileType {
		private const string RegPathMacFilePars = "SYSTEM\\CurrentControlSet\\Services\\MacFile\\Parameters\\";
		/// <summary>
		/// Registry key whose value names are extensions; each value is read as an array whose
		/// first string is an "ID=" tag pointing back to a Type_Creators entry.
		/// </summary>
		private const string RegPathMacFileExts = "SYSTEM\\CurrentControlSet\\Services\\MacFile\\Parameters\\Extensions\\";
		/// <summary>
		/// Registry key whose values are read as arrays holding a "CREATOR=" string at index 0 and
		/// a "TYPE=" string at index 1; the matching value's name becomes the ID looked up under
		/// the Extensions key.
		/// </summary>
		private const string RegPathMacFileType = "SYSTEM\\CurrentControlSet\\Services\\MacFile\\Parameters\\Type_Creators\\";
		
		/// <summary>
		/// OSType of "----", the wildcard code: a table entry holding it as type or creator matches
		/// any value in that position.
		/// </summary>
		private static uint BlankType;
		/// <summary>
		/// Filled once by the static constructor and only read afterwards; its order matters
		/// because the lookup returns the first matching entry.
		/// </summary>
		private static ArrayList FileTypes;

		static MacFileType() {
			FileTypes = Init(new ArrayList());
			BlankType = SuperStream.StringToOSType("----");
		}

		/// <summary>
		/// Stores the four-character codes as OSType numbers so lookups compare integers instead of
		/// strings.
		/// </summary>
		private static void AddEntry(ArrayList inList, string inType, string inCreator, string inXt, string inDesc) {
			FileTypeEntry newEntry = new FileTypeEntry();
			newEntry.type = SuperStream.StringToOSType(inType);
			newEntry.creator = SuperStream.StringToOSType(inCreator);
			newEntry.xt = inXt;
			newEntry.desc = inDesc;
			inList.Add(newEntry);
		}

		/// <summary>
		/// Infers the best possible extension from the Mac file type and creator.
		/// </summary>
		public static string InferFileType(string inType, string inCreator) {
			// Converts both codes and defers to the numeric overload, so both overloads give the
			// same result.
			return InferFileType(SuperStream.StringToOSType(inType), SuperStream.StringToOSType(inCreator));
		}

		/// <summary>
		/// Infers the best possible extension from the Mac file type and creator.
		/// </summary>
		public static string InferFileType(uint inType, uint inCreator) {
			string newType = "";
			// The registry lookup goes first; any exception it throws, such as a missing key
			// making OpenSubKey return null, is logged and treated as no match.
			try {
				newType = InferFileTypeSFM(inType, inCreator);
			}
			catch (Exception ex) {
				Log.UniqueError("Unable to read Services for Macintosh prefrences from Registry. " + ex.Message);
			}
			// Falls back to the built-in table, then to the type code's own string form, so the
			// result is empty only if that string is empty.
			if (newType == "") {
				newType = InferFileTypeHW(inType, inCreator);
				if (newType == "") {
					newType = SuperStream.OSTypeToString(inType);
				}
			}
			return newType;
		}

		private static string InferFileTypeHW(uint inType, uint inCreator) {
			// Linear scan in list order. For type "JPEG" with creator "8BIM", the "JPEG"/"----"
			// entry comes before "----"/"8BIM", so the result is "JPG", not "PSD".
			for(int i = 0; i < FileTypes.Count; i++) {
				FileTypeEntry file = (FileTypeEntry) FileTypes[i];
				bool typeMatch = (file.type==inType || file.type==BlankType);
				bool creatorMatch = (file.creator==inCreator || file.creator==BlankType);
				if (typeMatch && creatorMatch) return file.xt;
			}
			return "";
		}

		private static string InferFileTypeSFM(uint inType, uint inCreator) {
			// Trim drops padding so the text matches the registry strings, e.g. type "ZIP "
			// becomes "TYPE=ZIP".
			string type = "TYPE=" + SuperStream.OSTypeToString(inType).Trim();
			string creator = "CREATOR=" + SuperStream.OSTypeToString(inCreator).Trim();
			string id = null;
			string result = "";
			RegistryKey key = Registry.LocalMachine.OpenSubKey(RegPathMacFileType);
			string[] keys = key.GetValueNames();
			foreach(string kx in keys) {
				try {
					// Values that are not arrays, or are too short, throw here and the empty catch
					// skips them, so one bad value does not end the search.
					Array pairs = (Array)key.GetValue(kx);
					if ((string)pairs.GetValue(0)==creator && (string)pairs.GetValue(1)==type) {
						// The value name is the link between the two keys; the first creator and
						// type match wins.
						id = "ID=" + kx;
						break;
					}
				}
				catch {
				}
			}
			key.Close();
			if (id != null) {
				// Second pass: the first value whose leading string equals the ID gives the
				// extension, taken from the value name.
				key = Registry.LocalMachine.OpenSubKey(RegPathMacFileExts);
				keys = key.GetValueNames();
				foreach(string kx in keys) {
					try {
						Array pairs = (Array)key.GetValue(kx);
						if ((string)pairs.GetValue(0)==id) {
							result = kx;
							break;
						}
					}
					catch {
					}
				}
				key.Close();
			}
			// Returns "" when no creator and type pair matched or no extension carried that ID.
			return result;
		}

		/// <summary>
		/// Initializes the hardware file type list
		/// </summary>
		private static ArrayList Init(ArrayList inList) {
			
			// Begin Hardware file type info

			// These types refined from the University of Glasgow New Univec archive file types
			// (ftp://morol.lib.gla.ac.uk/pub/macintosh/newunivs/mactypes.txt)
			// and from Apple Developer Press: Technical Introduction to the Macintosh Family (second Edition)
			// (http://developer.apple.com/techpubs/mac/Files/Files-210.html)

			// Note that this list is far from exhaustive, serving mainly as a backup to the Services for
			// Macintosh file type settings.
			
			AddEntry(inList, "AB65", "AD65", "P65", "Pagemaker 6.5");
			// Exact type and creator pairs come first so they win over the wildcard entries
			// further down.
			AddEntry(inList, "ALB4", "ALD4", "PM4", "Pagemaker 4");
			AddEntry(inList, "ALB5", "ALD5", "PM5", "Pagemaker 5");
			AddEntry(inList, "ALB6", "ALD6", "PM6", "Pagemaker 6");
			AddEntry(inList, "ART3", "TEXT", "AI", "Illustrator 3");
			AddEntry(inList, "ART4", "TEXT", "AI", "Illustrator");
			AddEntry(inList, "ART5", "TEXT", "AI", "Illustrator");
			AddEntry(inList, "DPRO", "dDOC", "MDP", "MacDraw Pro");
			AddEntry(inList, "FH50", "AGD1", "FH5", "Freehand 5");
			AddEntry(inList, "FHD3", "FHA3", "FH3", "Freehand 3");
			AddEntry(inList, "FMP3", "FMP3", "FP3", "FileMaker Pro");
			AddEntry(inList, "FXTC", "EggP", "AEP", "After Effects Project");
			AddEntry(inList, "InDd", "inDn", "IND", "Indesign Document");
			AddEntry(inList, "MV93", "MD93", "DIR", "Macromedia Director");
			AddEntry(inList, "StMI", "TEXT", "HTM", "PageMill HTML page");
			AddEntry(inList, "TEXT", "BNHQ", "HQX", "BinHex");
			AddEntry(inList, "WP42", "SSIW", "WP4", "Wordperfect 4");
			AddEntry(inList, "WP50", "SSIW", "WP5", "Wordperfect 5");
			// Codes shorter than four characters are padded with spaces to keep the four-character
			// form.
			AddEntry(inList, "ZIP ", "ZIP ", "ZIP", "Zip Archive");
			// Type-only entries: any creator matches. They sit before the creator-only entries, so
			// a known type beats a known creator.
			AddEntry(inList, "PICT", "----", "PCT", "Generic PICT");
			AddEntry(inList, "JPEG", "----", "JPG", "Generic JPEG");
			AddEntry(inList, "GIFf", "----", "GIF", "Generic GIF");
			AddEntry(inList, "PNGf", "----", "PNG", "Generic PNG");
			AddEntry(inList, "BMP ", "----", "BMP", "Generic BMP");
			AddEntry(inList, "TIFF", "----", "TIF", "Generic TIFF");
			AddEntry(inList, "EPSF", "----", "EPS", "Generic EPS");
			AddEntry(inList, "MooV", "----", "MOV", "Generic Movie");
			AddEntry(inList, "TEXT", "----", "TXT", "Generic Text");
			AddEntry(inList, "HTML", "----", "HTM", "Generic HTML");
			AddEntry(inList, "PDF ", "----", "PDF", "Portable Document Format");
			AddEntry(inList, "RTF ", "----", "RTF", "Rich Text Format");
			// Repeats the "FMP3" type with a wildcard creator, so FileMaker files from any creator
			// still map to "FP3".
			AddEntry(inList, "FMP3", "----", "FP3", "FileMaker Pro");
			AddEntry(inList, "XLBN", "----", "XLS", "Excel 1");
			AddEntry(inList, "XLS4", "----", "XLS", "Excel 4");
			AddEntry(inList, "XLS5", "----", "XLS", "Excel 5");
			AddEntry(inList, "XLS8", "----", "XLS", "Excel 98");
			AddEntry(inList, "sLS8", "----", "XLS", "Excel 98 Template");
			AddEntry(inList, "SLD3", "----", "PPT", "Power Point 3");
			AddEntry(inList, "SLD8", "----", "PPT", "Power Point 98");
			AddEntry(inList, "PPOT", "----", "PPT", "Power Point 98 Template");
			AddEntry(inList, "XDOC", "----", "QXD", "Quark Xpress (all versions)");
			AddEntry(inList, "W6BN", "----", "DOC", "Microsoft Word 6");
			AddEntry(inList, "W8BN", "----", "DOC", "Microsoft Word 98");
			AddEntry(inList, "WDBN", "----", "DOC", "Microsoft Word 3/4/5");
			AddEntry(inList, "WTBN", "----", "DOT", "Microsoft Word Template");
			AddEntry(inList, "8BIM", "----", "PSD", "Photoshop 3");
			AddEntry(inList, "8BPS", "----", "PSD", "Photoshop 3 (calques)");
			// Creator-only entries catch files whose type code matched nothing above.
			AddEntry(inList, "----", "BOBO", "CWK", "Claris Works");
			AddEntry(inList, "----", "FMP3", "FP3", "FileMaker Pro");
			AddEntry(inList, "----", "XCEL", "XLS", "Excel");
			AddEntry(inList, "----", "PPT3", "PPT", "Power Point");
			AddEntry(inList, "----", "XPR3", "QXD", "Quark Xpress");
			AddEntry(inList, "----", "MSWD", "DOC", "Microsoft Word");
			AddEntry(inList, "----", "8BIM", "PSD", "Photoshop Document");
			
			// End Hardware file type info

			return inList;
		}

		/// <summary>
		/// Used internally for enumerating file types
		/// </summary>
		public class FileTypeEntry {
			/// <summary>
			/// Internal.
			/// </summary>
			public uint creator;
			/// <summary>
			/// Internal.
			/// </summary>
			public string desc;
			/// <summary>
			/// Internal.
			/// </summary>
			public uint type;
			/// <summary>
			/// Internal.
			/// </summary>
			public string xt;
		}
	}
}
