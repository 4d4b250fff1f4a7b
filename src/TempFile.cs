/*
 * Manages one temporary file whose GUID-based name under a shared directory, and whose read-write
 * stream, are both made on first use. Dispose, also run by the finalizer, closes and deletes the
 * file. Detach closes the stream but hands the path to the caller, so the file is kept. The shared
 * directory is built once per process, or set by SetTempPath.
 */
using System;
using System.Reflection;
using System.IO;
using WebSupergoo.ABCUpload6;

namespace WebSupergoo.ABCUpload6 {
internal class TempFile
{
    private	string			mPath;
    private	FileStream		mStream;
    private	static string	sTempPath;
    
    public TempFile ()
    {
		mPath = null;
		mStream = null;
    }

    public void CloseStream ()
    {
		if (mStream != null) {
			try {
				mStream.Close ();
			}
			catch (Exception e) {
				try {
					Log.UniqueError ("Unable to close temporary file \"", mPath + "\". " + e.Message);
				} catch {}
			}
			// Cleared even when Close fails, so a later call does not try again.
			mStream = null;
		}
    }

    private	void DeleteFile ()
    {
		if (mPath != null) {
			try {
				File.Delete (mPath);
			}
			catch (Exception e) {
				try {
					// Logs only when the file is still there afterwards.
					if (File.Exists (mPath)) {
						Log.UniqueError ("Unable to delete temporary file \"", mPath + "\". " + e.Message);
					}
				} catch {}
			}
			mPath = null;
		}
    }

	public string Detach ()
	{
		string		path = mPath;

		this.CloseStream ();
		// Clearing the path keeps Dispose from deleting the file later.
		mPath = null;
		return path;
	}

    public	void Dispose ()
    {
		try {
			CloseStream ();
			DeleteFile ();
		}
		catch {}
    }

    ~TempFile ()
    {
		this.Dispose ();
    }

    private static string GetTempFileName ()
    {
	Guid	g = Guid.NewGuid ();

		return TempFile.GetTempPath () + g.ToString () + ".txt";
    }

    internal static string GetTempPath ()
    {
		// Locks on the type so that concurrent first calls build the directory once.
		lock (typeof (TempFile)) {
			if (sTempPath == null || sTempPath == "") {
				// A system temp directory of C:\Temp\ gives C:\Temp\ plus the assembly name and a
				// backslash; anything already there is deleted before the directory is recreated.
				sTempPath = System.IO.Path.GetTempPath () + Assembly.GetExecutingAssembly ().GetName ().Name + "\\";

				try {
					Directory.Delete (sTempPath, true);
				} 
				catch {}

				try {
					Directory.CreateDirectory (sTempPath);
				}
				catch (Exception e){
					Log.UniqueError ("Unable to create temporary directory \"", sTempPath + "\". " + e.Message);
					// Falls back to the system temp directory itself.
					sTempPath = System.IO.Path.GetTempPath ();
				}
			}
		}

		return sTempPath;
    }

    static public void SetTempPath(string inPath, bool inTest)
    {
		if (inPath.Length > 0) {
			if (inPath[inPath.Length-1] != '\\') {
				inPath = inPath + "\\";
			}

			// only test a different directory
			inTest = inTest && sTempPath != inPath;
			sTempPath = inPath;

			// Opening a stream here throws if the directory cannot be written; the test file is then
			// closed and deleted.
			if (inTest) {
				TempFile	tf = new TempFile ();
				FileStream	fs = tf.FileStream;
				tf.Dispose ();
			}
		}
    }

    public FileStream FileStream
	{
		get {
			if (mStream == null) {
				mStream = new FileStream (Path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			}
			return mStream;
		}
    }

    public string Path
    {
		get {
			if (mPath == null) {
				mPath = TempFile.GetTempFileName ();
			}
			return mPath;
		}
    }
    
    public bool Writable
    {
		get {
			FileStream	fs = null;

			try {
				// On success the stream stays open and later FileStream calls reuse it.
				fs = this.FileStream;
			}
			catch { }
			return (fs != null);
		}
    }
}	// class TempFile
}	// namespace WebSupergoo.ABCUpload6
