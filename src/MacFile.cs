/*
 * Writes a MacBinary's data fork to a file and, when streams are enabled, writes its resource fork
 * and a 60-byte info record to named streams of that file. Save writes the data first and deletes
 * the file again if writing the streams fails. The info record starts from fixed header bytes, is
 * overlaid with any record already on disk, and is then overlaid with the type, creator and
 * attribute bytes.
 */
using System;
using System.IO;
using WebSupergoo.ABCUpload6;

namespace WebSupergoo.ABCUpload6 {
internal class MacFile
{
	public class AfpInfo
	{
		public byte[]	data;
		public int		size;

		/// <summary>
		/// Starts from fixed values in bytes 0 to 15, while bytes 16 to 59 stay zero until SetData.
		/// </summary>
		public AfpInfo ()
		{
			size = 60;
			data = new byte[size];
			data[0] = 65;
			data[1] = 70;
			data[2] = 80;
			data[3] = 0;
			data[7] = data[6] = data[5] = data[4] = 0;
			data[6] = 1;
			data[11] = data[10] = data[9] = data[8] = 0;
			data[15] = data[14] = data[13] = data[12] = 0;
			data[15] = 128;
		}

		public void SetData (byte[] inData)
		{
		// Copies at most size bytes: a 40-byte input replaces bytes 0 to 39 and leaves the rest,
		// while a 100-byte input gives only its first 60.
		int		len = inData.Length > size ? size : inData.Length;

			Array.Copy (inData, 0, data, 0, len);
		}

		public void SetData (uint inType, uint inCreator, byte inAttr1, byte inAttr2)
		{
		byte[]	bytes = SuperStream.OSTypeToBytes (inType);

			for (int t=0; t<4; t++) { 
				data[16 + t] = bytes[t]; 
			}

			bytes = SuperStream.OSTypeToBytes (inCreator);
			for (int t=0; t<4; t++) { 
				data[20 + t] = bytes[t]; 
			}

			// The mask clears the two low bits, so 0xFF is stored as 0xFC.
			data[24] = (byte)(inAttr1 & 0xfc);
			data[25] = (byte)(inAttr2 & 0xfc);
		}
	}

	private MacBinary	mMacBinary;
	private bool		mOverwrite;
	/// <summary>
	/// Defaults to true; SetOverwrite and SetStreams take effect only if called before Save.
	/// </summary>
	private bool		mUseStreams;

	public MacFile (MacBinary inMacBinary)
	{
		mMacBinary = inMacBinary;
		mUseStreams = true;
		mOverwrite = false;
	}

	public void Save (string inPath)
	{
		SaveData (inPath);
		// A failure in SaveData is not caught here, so the file is removed only when writing the
		// streams fails.
		try {
			if (mUseStreams) {
				SaveStreams (inPath);
			}
		}
		catch (Exception e) {
			File.Delete (inPath);
			throw e;
		}
	}

	protected void SaveData (string inPath)
	{
		FileUtils.WriteDataToFile (inPath, mOverwrite, mMacBinary.DataStream);
	}
	
	protected void SaveStreams (string inPath)
	{
	// The colon after the last backslash makes FileUtils.CreateFileStream open these through the
	// native CreateFile path.
	string		rpath = inPath + ":AFP_Resource";
	string		ipath = inPath + ":AFP_AfpInfo";
	Stream		rstream = mMacBinary.RezStream;

		if (rstream.Length > 0) {
			FileUtils.WriteDataToFile (rpath, mOverwrite, rstream);
		}

		AfpInfo		info = new AfpInfo ();

		// A missing or unreadable existing record is ignored and the defaults are kept.
		try {
			info.SetData (FileUtils.ReadDataFromFile (ipath));
		} 
		catch { }

		info.SetData 
		(
			mMacBinary.MacType,
			mMacBinary.MacCreator,
			mMacBinary.Attr1,
			mMacBinary.Attr2
		);
		FileUtils.WriteDataToFile (ipath, mOverwrite, info.data, 0, info.size);
	}

	public void SetOverwrite (bool inOverwrite)
	{
		mOverwrite = inOverwrite;
	}
  
	public void SetStreams (bool inUseStreams)
	{
		mUseStreams = inUseStreams;
	}
}	// class MacFile
}	// namespace WebSupergoo.ABCUpload6
