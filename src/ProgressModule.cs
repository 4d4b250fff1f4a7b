using System;
using System.Web;
using System.Web.SessionState;

namespace WebSupergoo.ABCUpload6 {
	/// <summary>
	/// ABCUpload's ProgressModule provides multipart upload progress information to the requesting page.
	/// </summary>
	public class ProgressModule : IHttpModule {

		/// <summary>
		/// Raised when a page containing ABCUpload information is requested and ProgressModule is present in the web.config.
		/// </summary>
		void Application_BeginRequest(object src, System.EventArgs e)
		{
            // When the progress bar is disabled the module does nothing, and the request is
            // handled normally.
            if (!Settings.Current.Advanced.EnableProgressBar)
            {
                return;
            }

			HttpApplication app = (HttpApplication) src;
			string id = app.Request.QueryString[Settings.Current.QueryFields.UploadID];
			string dest = app.Request.QueryString[Settings.Current.QueryFields.DumpPath];

		    // The upload is handled here only if the query string carries an upload ID or a dump
		    // path; other requests pass through untouched.
		    if (id == null && dest == null)
		    {
		        return;
		    }
			
            StateInfo state = ProgressUtils.CreateState(id);
			
            // Listeners are notified once before the upload starts, so they see the state as soon
            // as it exists.
            DoUpdateProgress(state.ID);
			
            bool uploading = false;
            try {
                Registration.CheckValid();
                TempFile.SetTempPath(Settings.Current.Advanced.TempDirectory, true);
                uploading = true;
                ProgressUtils.DoUpload(this, app, state, Settings.Current, dest);
			}
			catch (Exception ex) {
				if (Settings.Current.Advanced.LogExceptions) Log.ExceptionDetails(ex);
				// The failure is recorded in the state note and listeners are notified, so
				// progress pages can show the error.
				state.Note = string.Format(Settings.Current.Notes.Exception, ex.Message);
				DoUpdateProgress(state.ID);
                // UnauthorizedAccessException and any failure once the upload has begun reach the
                // caller, since the body may be part read; a failure before is reported through the
                // state only.
                if (ex is UnauthorizedAccessException || uploading)
                {
                    throw ex;
                }
			}
			finally {
				// Finished is set on success and on failure alike, so progress listeners always
				// see the upload end.
				state.Finished = true;
			}
		}
		
		/// <summary>
		/// The signature for the UpdateProgressHandler event.
		/// </summary>
		public delegate void UpdateProgressHandler(object source, EventArgs e);

		/// <summary>
		/// An event invoked every time the upload progress information is updated.
		/// </summary>
		public event UpdateProgressHandler UpdateProgress;

		/// <summary>
		/// Releases resources held by the object.
		/// </summary>
		public void Dispose()
		{
		}

		internal void DoUpdateProgress(int inID)
		{
			// No event is raised when there are no subscribers or the registration is Lite.
			if ((UpdateProgress == null) || Registration.IsLite) return;

			ProgressEventArgs newArgs = new ProgressEventArgs();
			newArgs.State = new Progress(inID);
			UpdateProgress(this, newArgs);
		}

		/// <summary>
		/// Internal.
		/// </summary>
		public void Init(HttpApplication context) {
			context.BeginRequest += new EventHandler(this.Application_BeginRequest);
		}
			
		/// <summary>
		/// Internal.
		/// </summary>
		public string ModuleName {
			get {
				return "ProgressModule";
			}
		}
	}
}
