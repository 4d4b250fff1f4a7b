using System;
using System.Security.Cryptography;
using WebSupergoo.ABCUpload6;

namespace WebSupergoo.ABCUpload6 {
/// <summary>
/// A view of one upload's state, looked up by ID. Every member logs an exception when LogExceptions
/// is set, then rethrows it.
/// </summary>
public class Progress
{
	private int mCodePage;
	private	int mID;
	private	StateInfo mInfo;
	/// <summary>
	/// Blocks construction without an ID.
	/// </summary>
	internal	Progress () 
	{ 
		throw new InvalidOperationException ();
	}

	public	Progress (int ID)
	{
		Registration.CheckValid ();

		try {
			mID = ID;
			// Outside a request there is no encoding to copy, so the code page falls back to 0.
			if (System.Web.HttpContext.Current != null) {
				mCodePage = System.Web.HttpContext.Current.Request.ContentEncoding.CodePage;
			} 
			else {
				mCodePage = 0;
			}
			mInfo = SharedState.Find (mID);
		}
		catch (Exception e) {
			if (Settings.Current.Advanced.LogExceptions) {
				Log.ExceptionDetails(e);
			}
			throw e;
		}
	}

	/// <summary>
	/// A string that does not parse as an integer maps to ID 0 rather than throwing.
	/// </summary>
	public	Progress (string ID)
	{
		Registration.CheckValid ();

		try {
			try {
				mID = Convert.ToInt32(ID);
			}
			catch { 
				mID = 0; 
			}

			if (System.Web.HttpContext.Current != null) {
				mCodePage = System.Web.HttpContext.Current.Request.ContentEncoding.CodePage;
			} else {
				mCodePage = 0;
			}
			mInfo = SharedState.Find(mID);
		}
		catch (Exception e) {
			if (Settings.Current.Advanced.LogExceptions) {
				Log.ExceptionDetails(e);
			}
			throw e;
		}
	}

	/// <summary>
	/// Builds an int from four random non-zero bytes, low byte first: bytes 1, 2, 3, 4 give
	/// 0x04030201 = 67305985. The top byte can set the sign bit, so the result goes through
	/// Math.Abs.
	/// </summary>
	public static int UniqueID ()
	{
		try {
			byte[] raw = new byte[4];
			new RNGCryptoServiceProvider().GetNonZeroBytes(raw);
			return Math.Abs(raw[0] + (raw[1]<<8) + (raw[2]<<16) + (raw[3]<<24));
		}
		catch (Exception e) {
			if (Settings.Current.Advanced.LogExceptions) {
				Log.ExceptionDetails(e);
			}
			throw e;
		}
	}
    
    /// <summary>Gets the approximate number of bytes uploaded so far.</summary>
    /// <value>Integer value counting number of bytes uploaded</value>
	public int BytesDone
	{
		get {
			try {
				return mInfo.BytesDone;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets the average bytes per second uploaded so far.</summary>
    /// <value>Double value counting average number of bytes uploaded per second</value>
	public double BytesPerSecondAverage
	{
		get {
			try {
				return mInfo.BytesPerSecondAverage();
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets the bytes per second uploaded over last few seconds.</summary>
    /// <value>Double value counting current number of bytes uploaded per second</value>
	public double BytesPerSecondCurrent
	{
		get {
			try {
				return mInfo.BytesPerSecondCurrent();
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}

    /// <summary>Gets the estimated total number of bytes that will be uploaded.</summary>
    /// <value>Integer value detailing the upload size</value>
	public int BytesTotal
	{
		get {
			try {
				return mInfo.BytesTotal;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets or sets the CodePage used to decode utf-8 strings</summary>
    /// <value>Integer value detailing the codepage</value>
    /// <remarks>The default code page setting is automatically applied from the 
    /// current HTTP code page</remarks>
	public int CodePage
	{
		get {
			try {
				return mCodePage;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
		set {
			try {
				// Affects only later decoding; the upload state is not looked up again.
				mCodePage = value;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets the elapsed time the upload has been running for.</summary>
    /// <value>Double detailing the elapsed seconds the upload has been 
    /// underway for</value>
	public double ElapsedSeconds
	{
		get {
			try {
				// 2500 ms gives 2.5 seconds.
				return mInfo.ElapsedMS / 1000;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets the last file processed</summary>
    /// <value>String value detailing the name of the last file processed</value>
	public string FileName
	{
		get {
			try {
				// Decoded with the current CodePage, so set CodePage before reading this.
				return HTTPUtils.Decode (mInfo.FileName, mCodePage);
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets a value indicating if the transfer has ended</summary>
    /// <value>Boolean flag indicating if the upload is in progress</value>
	public bool Finished
	{
		get {
			try {
				return mInfo.Finished;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets or sets the ID of the upload on the server</summary>
    /// <value>Integer value detailing the ID used by the upload</value>
    /// <remarks>Assign this property to linkup the progress object to the one 
    /// assigned to the upload.</remarks>
	public int ID
    {
		get {
			try {
				return mID;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
		set {
			try {
				// The lookup must follow the assignment so every other member reads the newly
				// chosen upload.
				mID = value;
				mInfo = SharedState.Find(mID);
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
    }
    
    /// <summary>Gets the currently in progress or recent upload IDs</summary>
    /// <value>Integer array of upload IDs</value>
	public static int[] IDs
	{
		get {
			try {
				// Static: reads the shared state, independent of any instance's ID.
				return SharedState.GetIDs ();
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets the last status message</summary>
    /// <value>String containing the last status message</value>
    /// <remarks>This value contains a message explaining what the upload 
    /// is currently doing.</remarks>
	public string Note
	{
		get {
			try {
				return mInfo.Note;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
		set {
			try {
				// Writes through to the StateInfo found for this ID.
				mInfo.Note = value;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets an indication as to how much work the upload has done so far</summary>
    /// <value>Double value from 0 to 100</value>
	public double PercentDone
	{
		get {
			try {
				return mInfo.PercentDone ();
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets the estimated time left for the current awaiting upload</summary>
    /// <value>Double value showing how soon, in seconds, that the upload is 
    /// likely to finish</value>
	public double SecondsLeft
	{
		get {
			try {
				return mInfo.SecondsLeft ();
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
    
    /// <summary>Gets a value indicating if the transfer has started</summary>
    /// <value>Boolean flag indicating if the upload has started transfering 
    /// data</value>
	public bool Started
	{
		get {
			try {
				return mInfo.Started;
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
}	// class Progress
}	// namespace WebSupergoo.ABCUpload6
