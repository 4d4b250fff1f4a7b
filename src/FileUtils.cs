using System;
using System.IO;
using System.ComponentModel;

using System.Runtime.InteropServices;
using WebSupergoo.ABCUpload6;

namespace WebSupergoo.ABCUpload6 {
internal class FileUtils
{
	[DllImport ("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern int CreateFile
	(
		string filename,
		uint desiredAccess,
		uint shareMode, 
		uint attributes, 
		uint creationDisposition, 
		uint flagsAndAttributes, 
		uint templateFile
    ); 

    public static FileStream CreateFileStream (string inPath, FileMode inMode, FileAccess inAccess)
    {
	// "c:\dir\a.txt:AFP_Resource" has its last colon after the last backslash and past index 2, so
	// it goes through native CreateFile. "c:\dir\a.txt" has its only colon at the drive letter and
	// uses a normal FileStream.
	int		i = inPath.LastIndexOf (':');

		// test if this is really a stream operation (make sure the : only occurs within filename)
		// c:\filename:stream

		if (i <= 2 || i <= inPath.LastIndexOf ('\\')) {
			return new FileStream (inPath, inMode, inAccess, FileShare.Read);
		}
		return MakeFileStream (inPath, inMode, inAccess);
    } // CreateFileStream

    public	static FileStream MakeFileStream (string inPath, FileMode inMode, FileAccess inAccess)
    {
	uint		a;
	int			h;

		// create a file stream using native code
		switch (inAccess) {
		case FileAccess.Read:
			a = 0x80000000;
			break;
		case FileAccess.Write:
			a = 0x40000000;
			break;
		default:
			a = 0xC0000000;
			break;
		}

		// FileMode is passed as the CreateFile creation disposition; the two share numbers for
		// CreateNew through Truncate. Sharing is FileShare.Read, which allows other readers.
		h = CreateFile (inPath, a, (uint)FileShare.Read, 0, (uint)inMode, 0x80, 0);
		if (h == -1) {
			int	code = Marshal.GetLastWin32Error();

			switch (code) {
			case 0x2:
				throw new FileNotFoundException("File stream not found.", inPath);
			case 0x7b:
				throw new IOException("Unable to create named stream. Check that volume is NTFS formatted.");
			default:
				throw new Win32Exception(code);
			}
		}

		// The FileStream owns the handle, so closing it closes the handle.
		return new FileStream (new System.IntPtr (h), inAccess, true);
	} // MakeFileStream

    public	static byte[] ReadDataFromFile (string inPath)
    {
	FileStream		fs = CreateFileStream (inPath, FileMode.Open, FileAccess.Read);
	byte[]			data;
	int				len;

		// Closed before the length check, and when the read fails, so the file is not left open.
		try {
			data = new byte[fs.Length];
			len = fs.Read (data, 0, data.Length);
		}
		finally {
			fs.Close ();
		}
		if (len != data.Length) {
			throw new IOException ("Could not read all data from file.");
		}
		return data;
    } // ReadDataFromFile

	public	static byte[] ReadDataFromStream (Stream inStream)
	{
	byte[]	data = new byte[inStream.Length];
	int		len = inStream.Read (data, 0, data.Length);

		if (len != data.Length) {
			throw new IOException ("Could not read all data from stream.");
		}
		return data;
	} // ReadDataFromStream

    // Read from inSrc stream and write to inDst until file is done
    // copy from current location
    // to current location
    public static void StreamToStream (Stream inSrc, Stream inDst)
    {
		// Copies everything from the source's current position to the destination's current
		// position.
		StreamToStream (inSrc, 0, inDst, 0, inSrc.Length - inSrc.Position, 64 * 1024);
    } // public static void StreamToStream (Stream inSrc, Stream inDst)

    public	static void StreamToStream 
    (
		Stream inSrc, 
		long inSrcPos,
		Stream inDst, 
		long inDstPos,
		long inLen,
		int inChunk
	)
    {
	byte[]	buffer = new byte[inChunk];
	int		got;

		// 150000 bytes in 65536-byte chunks copies 65536, 65536, then 18928. A read may give
		// fewer bytes than asked for; only those are written, and a source that ends early throws.
		while (inLen > 0) {
			if (inLen < inChunk) {
				inChunk = (int)inLen;
			}
			got = inSrc.Read (buffer, 0, inChunk);
			if (got <= 0) {
				throw new IOException ("Could not read all data from stream.");
			}
			inDst.Write (buffer, 0, got);
			inLen -= got;
		}
    } // StreamToStream

    public	static void WriteDataToFile (string inPath, bool inOverwrite, Stream inSource)
    {
	// CreateNew throws if the file exists; Create truncates it.
	FileMode	m = inOverwrite ? FileMode.Create : FileMode.CreateNew;
	FileStream	fs = CreateFileStream (inPath, m, FileAccess.Write);
	long		save = inSource.Position;

		// Copies the whole source from its start and restores its position afterwards. The file
		// is closed even when the copy fails.
		try {
			inSource.Position = 0;
			StreamToStream (inSource, fs);
			inSource.Position = save;
		}
		finally {
			fs.Close ();
		}
    } // WriteDataToFile

    public	static void WriteDataToFile (string inPath, bool inOverwrite, byte[] inSource, int inStart, int inLength)
    {
	MemoryStream	source = new MemoryStream (inSource, inStart, inLength, false, false);

		WriteDataToFile (inPath, inOverwrite, source);
		source.Close ();
    } // WriteDataToFile
}	// class FileUtils
}	// namespace WebSupergoo.ABCUpload6
