/*
 * Helpers that parse paths and turn streams into text: summaries, comparisons and decoded strings.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;


namespace WebSupergoo.ABCUpload6 {
internal class Utilities
{
	public static string ArraySummary (byte[] inArray)
	{
		return StreamSummary(new MemoryStream(inArray));
	}
  
	public static string EqualStream (Stream inS1, Stream inS2)
	{
	long		lPos1;
	long		lPos2;
	long		lLen1;
	long		lIdx;

		// Streams of different lengths are reported without reading either one.
		if (inS1.Length != inS2.Length) {
			return "Length mismatch - " + inS1.Length + " vs " + inS2.Length + ".";
		}
    
		lPos1 = inS1.Position;
		lPos2 = inS2.Position;
		lLen1 = inS1.Length;
    
		// Both streams are compared from position 0, whatever their current positions.
		inS1.Position = inS2.Position = 0;
    
		for (lIdx=0; lIdx<lLen1; lIdx++) {
			if (inS1.ReadByte() != inS2.ReadByte ()) {
				return "Difference detected at position " + lIdx + ".";
			}
		}
    
		inS1.Position = lPos1;
		inS2.Position = lPos2;

		// An empty string means the streams matched.
		return "";
	}

	public static string FindFileExtension (string inPath)
	{
	int		i = inPath.LastIndexOf ('.');
  
		if (i >= 0) {
			// "a.tar.gz" gives "gz", and a path ending in a dot gives an empty string.
			return inPath.Substring (i + 1, inPath.Length - i - 1);
		}
    
		return "";
	}
  
	public static string FindFileName (string inPath)
	{
	// Only backslashes split here; FindURLFileName does the same with forward slashes.
	int		i = inPath.LastIndexOf ('\\');
  
		if (i >= 0) {
			return inPath.Substring (i+1, inPath.Length-i-1);
		}
    
		return inPath;
	}
  
	public static string FindURLFileName (string inPath)
	{
	int		i = inPath.LastIndexOf ('/');
  
		if (i >= 0) {
			return inPath.Substring (i+1, inPath.Length-i-1);
		}
    
		return inPath;
	}
  
	public static string StreamSummary (Stream inStream)
	{
		return StreamSummary (inStream, 16);
	}
  
	public static string StreamSummary (Stream inStream, int theNum)
	{
	string		header;
	string		bytes;
	int			iPos;
	int			i;

		iPos = (int)inStream.Position;
		bytes = "";
		header = "At " + iPos + " of " + inStream.Length + ".";
		inStream.Position = 0;
    
		// With theNum 16, a 20-byte stream prints 16 values followed by ",...", while a 10-byte
		// stream prints all 10 values with no ellipsis.
		if (inStream.Length < theNum) {
			theNum = (int)inStream.Length;
		}
    
		for (i=1; i<=theNum; i++) {
			// ReadByte yields each byte as a decimal number.
			bytes = bytes + inStream.ReadByte ();
			if (i != theNum) {
				bytes = bytes + ", ";
			}
		}
    
		inStream.Position = iPos;
    
		if (theNum == inStream.Length) {
			return header + " [" + bytes + "]";
		} else {
			return header + " [" + bytes + ",...]";
		}
	}
    
	public static string StreamToString (Stream inStream, int inCodePage)
	{
	long		lPos = inStream.Position;
	byte[]		data = new byte[inStream.Length];

		// A SuperStream reads the whole stream from its start, however few bytes each read gives.
		new SuperStream (inStream).Read (data, 0, data.Length);
		inStream.Position = lPos;

		// Code page 0 selects the system default encoding.
		return Encoding.GetEncoding (inCodePage).GetString (data);
	}	// StreamToString
    
}	// class Utilities
}	// namespace WebSupergoo.ABCUpload6
