/*
 * Holds configuration as one shared instance built by the static constructor, with three groups of
 * values each created on first access. Each group sets built-in defaults, then fetches its own
 * section through HttpContext.Current.GetConfig, and replaces a value only when its key reads and
 * converts. So the first access to a group needs a current request context, and later config
 * changes do not reach a group already made.
 */
using System;
using System.Web;
using WebSupergoo.ABCUpload6;

namespace WebSupergoo.ABCUpload6 {
internal class Settings 
{
	private static Settings	sSettings;

	private	AdvancedSettings mAdvanced;
	private	NotesSettings	mNotes;
	private	QueryFieldsSettings mQueryFields;
  
	private Settings ()
	{
		mAdvanced = null;
		mQueryFields = null;
		mNotes = null;
	}
  
    public AdvancedSettings Advanced
	{
		get {
			// Made once per Settings instance, then reused on every later access.
			if (mAdvanced == null) {
				mAdvanced = new AdvancedSettings ();
			}
			return mAdvanced;
		}
    }
    
    public static Settings Current
    {
		get {
			return sSettings;
		}
    }
    
    public NotesSettings Notes
    {
		get {
			if (mNotes == null) {
				mNotes = new NotesSettings ();
			}
			return mNotes;
		}
    }

    public QueryFieldsSettings QueryFields
    {
		get {
			if (mQueryFields == null) {
				mQueryFields = new QueryFieldsSettings ();
			}
			return mQueryFields;
		}
    }

    static Settings ()
    {
		sSettings = new Settings ();
    }

	/// <summary>
	/// Returns inDefault when the config is null, when the key is absent (the null entry fails in
	/// ToString) or when the text does not convert; "True" and "false" convert in any letter case,
	/// while "yes" does not.
	/// </summary>
	private static bool GetBool (System.Collections.IDictionary theConfig, string inKey, bool inDefault)
	{
		try {
			if (theConfig != null) {
				inDefault = Convert.ToBoolean (theConfig[inKey].ToString ());
			}
		}
		catch { }

		return inDefault;
	}
  
	/// <summary>
	/// Falls back the same way as GetBool: "8192" gives 8192, while "8k" or a value beyond the int
	/// range keeps inDefault.
	/// </summary>
	private static int GetInt (System.Collections.IDictionary theConfig, string inKey, int inDefault)
	{
		try {
			if (theConfig != null) {
				inDefault = Convert.ToInt32 (theConfig[inKey].ToString ());
			}
		}
		catch { }

		return inDefault;
	}
  
	/// <summary>
	/// An empty value in the config does replace the default; only an absent key or a null config
	/// falls back.
	/// </summary>
	private static string GetString (System.Collections.IDictionary theConfig, string inKey, string inDefault)
	{
		try {
			if (theConfig != null) {
				inDefault = theConfig[inKey].ToString ();
			}
		}
		catch { }

		return inDefault;
	}

	public class AdvancedSettings
	{
		public	int		ChunkSize;
		public	bool	EnableLargeUploads;
		public	bool	EnableProgressBar;
		public	bool	FixCorruptUploads;
		/// <summary>
		/// The constructor gives this no default, so it stays false unless the config sets it.
		/// </summary>
		public	bool	LogExceptions;
		public	bool	MultiThreaded;
		public	bool	Optimization;
		public	string	Serial;
		public	string	TempDirectory;
  
		public AdvancedSettings ()
		{
			EnableProgressBar = true;
			FixCorruptUploads = true;
			EnableLargeUploads = true;
			MultiThreaded = true;
			Optimization = true;
			// Default read size, replaced by the chunkSize key when present.
			ChunkSize = 8192;
			TempDirectory = "";
			Serial = "";

		string	section = "websupergoo.abcupload/advanced";
		System.Collections.IDictionary	config = (System.Collections.IDictionary)HttpContext.Current.GetConfig (section);

			EnableProgressBar		= GetBool	(config, "enableProgressBar",EnableProgressBar);
			FixCorruptUploads		= GetBool	(config, "fixCorruptUploads",FixCorruptUploads);
			EnableLargeUploads		= GetBool	(config, "enableLargeUploads",EnableLargeUploads);
			MultiThreaded			= GetBool	(config, "multiThreaded",MultiThreaded);
			Optimization			= GetBool	(config, "optimization",Optimization);
			ChunkSize				= GetInt	(config, "chunkSize",ChunkSize);
			TempDirectory			= GetString	(config, "tempDirectory",TempDirectory);
			LogExceptions			= GetBool	(config, "logExceptions",LogExceptions);
			Serial					= GetString	(config, "serial",Serial);
		}
	}
  
	public class NotesSettings
	{
		public	string Exception;
		public	string Connecting;
		public	string GettingSize;
		public	string CheckingSize;
		public	string Preloading;
		public	string Transferring;
		public	string Finishing;
		public	string UploadStopped;
		public	string UploadTooLarge;
  
		public NotesSettings ()
		{
			Exception = "An error occurred. {0}";
			Connecting = "Connecting...";
			GettingSize = "Getting upload size...";
			CheckingSize = "Checking upload size...";
			Preloading = "Getting preloaded data...";
			Transferring = "Transferring data...";
			Finishing = "Finishing...";
			UploadStopped = "Upload stopped unexpectedly...";
			UploadTooLarge = "Upload size is greater than the maximum allowed...";

		string	section = "websupergoo.abcupload/notes";
		System.Collections.IDictionary	config = (System.Collections.IDictionary)HttpContext.Current.GetConfig (section);

			Exception				= GetString	(config, "exception",Exception);
			Connecting				= GetString	(config, "connecting",Connecting);
			GettingSize				= GetString	(config, "gettingSize",GettingSize);
			CheckingSize			= GetString	(config, "checkingSize",CheckingSize);
			Preloading				= GetString	(config, "preloading",Preloading);
			Transferring			= GetString	(config, "transferring",Transferring);
			Finishing				= GetString	(config, "finishing",Finishing);
			UploadStopped			= GetString	(config, "uploadStopped",UploadStopped);
			UploadTooLarge			= GetString	(config, "uploadTooLarge",UploadTooLarge);
		}
	}
  
	public class QueryFieldsSettings
	{
		public	string DumpPath;
		public	string UploadID;
  
		public QueryFieldsSettings ()
		{
			// By default the query field is named UploadID and the dump path is empty; the
			// queryfields section can rename both.
			UploadID = "UploadID";
			DumpPath = "";

		string	section = "websupergoo.abcupload/queryfields";
		System.Collections.IDictionary	config = (System.Collections.IDictionary)HttpContext.Current.GetConfig (section);

			UploadID				= GetString	(config, "uploadID",UploadID);
			DumpPath				= GetString	(config, "dumpPath",DumpPath);
		}
	}
}	// class Settings
}	// namespace WebSupergoo.ABCUpload6
