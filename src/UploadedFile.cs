using System;
using System.IO;
using System.Text;
using System.Web;

namespace WebSupergoo.ABCUpload6 {
	/// <summary>
	/// One uploaded file: either a file posted to ASP.NET, or a file field of the module's form
	/// whose data is spooled in the field's temp file.
	/// </summary>
	public class UploadedFile {
		internal UploadedFile(Upload inUpload, HttpPostedFile inPosted) {
			mUpload = inUpload;
			mPosted = inPosted;
			mField = null;
		}

		internal UploadedFile(Upload inUpload, Multipart.Field inField) {
			mUpload = inUpload;
			mPosted = null;
			mField = inField;
		}

		private Multipart.Field mField;
		private HttpPostedFile mPosted;
		private Upload mUpload;

		/// <summary>
		/// The posted name as bytes; a posted file's name is encoded with the upload's code page.
		/// </summary>
		private byte[] PostedName {
			get {
				if (mField != null) return mField.FileName;
				return Encoding.GetEncoding(mUpload.CodePage).GetBytes(mPosted.FileName);
			}
		}

		private Stream DataStream {
			get {
				if (mField != null) return mField.TempFile.FileStream;
				return mPosted.InputStream;
			}
		}

		/// <summary>
		/// The file's data decoded as MacBinary, or null when it is not a MacBinary upload.
		/// </summary>
		private MacBinary GetMacBinary() {
			MacBinary mac = new MacBinary();
			mac.SetData(new SuperStream(DataStream), ContentType);
			return mac.IsOK() ? mac : null;
		}

		/// <summary>
		/// Gets the number of bytes uploaded.
		/// </summary>
		public int ContentLength {
			get {
				try {
					if (mField != null) return (int)mField.DataLength;
					return mPosted.ContentLength;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Gets the MIME type that the client sent.
		/// </summary>
		public string ContentType {
			get {
				try {
					if (mField != null) return mField.MIMEType;
					return mPosted.ContentType;
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Gets the extension: for a MacBinary upload the one its Mac type and creator imply,
		/// otherwise the one in the file name.
		/// </summary>
		public string FileExtension {
			get {
				try {
					MacBinary mac = GetMacBinary();
					if (mac != null) return mac.GetFileXt();
					return Utilities.FindFileExtension(FileName);
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Gets the file name, made safe for Windows.
		/// </summary>
		public string FileName {
			get {
				try {
					return HTTPUtils.GetWinSafeFileName(PostedName, mUpload.CodePage);
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Gets the path as the client posted it.
		/// </summary>
		public string RawPath {
			get {
				try {
					return HTTPUtils.GetRawPath(PostedName, mUpload.CodePage);
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Gets the file name, made safe for a URL.
		/// </summary>
		public string URLSafeFileName {
			get {
				try {
					return HTTPUtils.GetURLSafeFileName(PostedName, mUpload.CodePage);
				}
				catch (Exception ex) {
					if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Saves the file to a physical or virtual path; Upload.Overwrite decides whether an
		/// existing file may be replaced. A MacBinary upload is saved with its data fork as the file
		/// and its resource fork and info as named streams.
		/// </summary>
		public void SaveAs(string path) {
			try {
				path = mUpload.ResolvePath(path);
				MacBinary mac = GetMacBinary();
				if (mac != null) {
					MacFile file = new MacFile(mac);
					file.SetOverwrite(mUpload.Overwrite);
					file.Save(path);
				}
				else if (mField != null) {
					// The spooled file is moved into place and then detached, so a failed move
					// leaves it to be deleted with the form.
					TempFile temp = mField.TempFile;
					temp.CloseStream();
					if (mUpload.Overwrite) File.Delete(path);
					File.Move(temp.Path, path);
					temp.Detach();
				}
				else {
					FileUtils.WriteDataToFile(path, mUpload.Overwrite, mPosted.InputStream);
				}
			}
			catch (Exception ex) {
				if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
				throw ex;
			}
		}
	}
}
