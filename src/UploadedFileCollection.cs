/*
 * Exposes uploaded files by form field name or by position; only internal code adds them. Every
 * public accessor logs an exception when the LogExceptions setting is on, and then rethrows it.
 */
using System;
using System.Collections.Specialized;

namespace WebSupergoo.ABCUpload6 {
public class UploadedFileCollection : NameObjectCollectionBase
	{
	internal
  	UploadedFileCollection ()
	{
	}

	internal
	void AddFile(string field, UploadedFile file)
	{
		// BaseAdd keeps a repeated field name as a separate entry, and lookups by name then return
		// the first one added.
		BaseAdd(field, file);
	}
    
	public	UploadedFile Get (int index)
	{
		try {
			// An index outside 0 to Count-1 throws ArgumentOutOfRangeException, which is logged
			// and rethrown.
			return (UploadedFile) BaseGet(index);
		}
		catch (Exception e) {
			if (Settings.Current.Advanced.LogExceptions) {
				Log.ExceptionDetails(e);
			}
			throw e;
		}
	}

	public
	UploadedFile Get(string key)
	{
		try {
			// An unknown key returns null rather than throwing.
			return (UploadedFile) BaseGet(key);
		}
		catch (Exception e) {
			if (Settings.Current.Advanced.LogExceptions) {
				Log.ExceptionDetails(e);
			}
			throw e;
		}
	}

	public	string GetKey (int index)
	{
		try {
			return BaseGetKey(index);
		}
		catch (Exception e) {
			if (Settings.Current.Advanced.LogExceptions) {
				Log.ExceptionDetails(e);
			}
			throw e;
		}
	}

	public	string[] AllKeys 
	{
		get {
			try {
				return BaseGetAllKeys();
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}

	public	UploadedFile this[string key] 
	{
		get {
			try {
				return (UploadedFile)BaseGet(key);
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}

	public	UploadedFile this[int index] 
	{
		get {
			try {
				return (UploadedFile)BaseGet(index);
			}
			catch (Exception e) {
				if (Settings.Current.Advanced.LogExceptions) {
					Log.ExceptionDetails(e);
				}
				throw e;
			}
		}
	}
	}
}
