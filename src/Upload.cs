using System;
using System.Web;

namespace WebSupergoo.ABCUpload6 {
	/// <summary>
	/// Provides access to the files and data of the current upload.
	/// </summary>
	public class Upload {
		/// <summary>
		/// Initializes a new instance of the Upload class.
		/// </summary>
		public Upload() {
			// Registration is checked before any request state is read, so an invalid registration
			// fails before the context is touched.
			Registration.CheckValid();
			try {
				mContext = HttpContext.Current;
				mOverwrite = true;
				mCodePage = mContext.Request.ContentEncoding.CodePage;
				// A null form here means no multipart form was stored in the request items, so the
				// files come from the standard ASP.NET request instead.
				mForm = (Multipart.Form) mContext.Items[Multipart.Form.KeyName];
				mFiles = new UploadedFileCollection();

				// Only one source is used: either the ASP.NET posted files or the file fields of
				// the stored form, never both.
				if (mForm==null) {
					foreach (string fieldName in mContext.ApplicationInstance.Request.Files.Keys) {
						UploadedFile newFile = new UploadedFile(this, mContext.ApplicationInstance.Request.Files[fieldName]);
						mFiles.AddFile(fieldName, newFile);
					}
				}
				else {
					for(int i=0; i<mForm.Count; i++) {
						// Non-file form fields are skipped; only fields flagged as files become
						// UploadedFile entries.
						if (mForm[i].IsFileField) {
							UploadedFile newFile = new UploadedFile(this, mForm[i]);
							mFiles.AddFile(mForm[i].FieldName, newFile);
						}
					}
				}
			}
			catch (Exception ex) {
				if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
				// The exception is logged only when the setting allows it, and is always rethrown
				// to the caller.
				throw ex;
			}
		}
		private int mCodePage;
		private HttpContext mContext;

		/// <summary>
		/// Destroys the internal memory structures of ABCUpload
		/// </summary>
		public void Dispose() {
			try {
				// Clearing the form releases its parsed parts; when files came from the standard
				// request there is nothing to clear.
				if (mForm!=null) mForm.Clear();
			}
			catch (Exception ex) {
				if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
				throw ex;
			}
		}

		private UploadedFileCollection mFiles;

		/// <summary>
		/// A path is taken as physical when it has a drive colon or any backslash, or starts with
		/// "//"; anything else is mapped from a virtual path.
		/// </summary>
		internal string ResolvePath(string path) {
			//figure out if the path is virtual or not
			bool pDrive = path.IndexOf(':') >= 0;
			bool pUNC = path.IndexOf('\\') >= 0;
			// Reads path[0] and path[1], so an empty or one-character path throws here rather than
			// being treated as virtual.
			bool vUNC = ((path[0] == '/') && (path[1] == '/'));
			if (!(pDrive || pUNC || vUNC)) {
				try {
					string fileName = Utilities.FindURLFileName(path);
					// The file name is removed before MapPath and added back after, so only the
					// directory part is mapped. For "/up/a.txt", "/up/" is mapped and "\\a.txt" is
					// appended.
					path = path.Substring(0, path.Length - fileName.Length);
					path = Context.ApplicationInstance.Server.MapPath(path);
					path = path + "\\" + fileName;
				}
				catch (Exception ex) {
					throw new Exception("Unable to map virtual to physical pathname.", ex);
				}
			}
			// A path that resolves to a directory with no file name is rejected.
			if (Utilities.FindFileName(path) == "") throw new Exception("No file name provided.");
			return path;
		}
		private Multipart.Form mForm;

		private bool mOverwrite;

		/// <summary>
		/// Saves the current BINARY upload to the path specified.  (Not supported for multipart uploads)
		/// </summary>
		public void Save(string path) {
			try {
				path = ResolvePath(path);
				// Writes the raw request body, so this only fits non-multipart uploads; Overwrite
				// decides whether an existing file may be replaced.
				FileUtils.WriteDataToFile(path, mOverwrite, mContext.ApplicationInstance.Request.InputStream);
			}
			catch (Exception ex) {
				if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
				throw ex;
			}
		}

		/// <summary>
		/// Specifies the code page used for decoding uploaded data.
		/// </summary>
		public int CodePage {
			get {
				try {
					return mCodePage;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
			set {
				try {
					mCodePage = value;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Gets the current HttpContext
		/// </summary>
		public HttpContext Context {
			get {
				try {
					return mContext;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Gets the collection of uploaded files.
		/// </summary>
		public UploadedFileCollection Files {
			get {
				try {
					return mFiles;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Sets or gets whether output files should be overwritten.
		/// </summary>
		public bool Overwrite {
			get {
				try {
					return mOverwrite;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
			set {
				try {
					mOverwrite = value;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}
	}
}
