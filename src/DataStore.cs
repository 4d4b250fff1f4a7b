using System.Web;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace WebSupergoo.ABCUpload6
{
	internal class DataStore
	{
		/// <summary>
		/// This simply buffers the data for output when the data cannot go out immediately as
		/// in the case of complex filtering.
		/// </summary>
		private ArrayList		mData;
		/// <summary>
		/// This allows uploads of unlimited size.
		/// </summary>
		private Multipart.Form	mForm;
		/// <summary>
		/// The background upload thread.
		/// </summary>
		private Thread			mThread;
		/// <summary>
		/// Whether the background thread should continue.
		/// </summary>
		private bool			mThreadContinue;
		/// <summary>
		/// Data arriving before we're finished setting things up.
		/// </summary>
		private ArrayList		mThreadData;
		/// <summary>
		/// The failure that stopped the background thread's last flush, raised by Flush.
		/// </summary>
		private System.Exception	mThreadError;

		public DataStore()
		{
			mData = null;
			mForm = null;
			mThreadContinue = false;
			mThreadData = null;
			mThread = null;
		}

		/// <summary>
		/// Add the data buffer to the uploaded queue.
		/// </summary>
		public byte[] Add(byte[] theBuffer)
		{
			// Once a background thread exists, buffers are queued under lock and applied to the
			// form only by that thread.
			if (mThread != null) 
			{
				AddAsync(theBuffer);
			}
			else 
			{
				AddSync(theBuffer);
			}
			// When only mData is in use there is no current file, so an empty array is returned
			// instead of null.
			if (mForm != null)
			{
				return mForm.CurrentFile;
			}
			else 
			{
				return new byte[0];
			}
		}

		private void AddAsync(byte[] theBuffer)
		{
			lock (mThreadData.SyncRoot)
			{
				mThreadData.Add(theBuffer);
			}
		}

		private void AddSync(byte[] theBuffer)
		{
			if (theBuffer != null)
			{
				if (mData != null) 
				{
					mData.Add(theBuffer);
				}
				if (mForm != null) 
				{
					mForm.AddData(theBuffer);
				}
			}
		}

		public void Clear()
		{
			this.Flush();
			if (mData != null) 
			{
				mData.Clear();
			}
			if (mForm != null) 
			{
				mForm.Clear();
			}
		}

		/// <summary>
		/// The final flush after the loop drains anything queued between the last pass and the stop
		/// request.
		/// </summary>
		private void ContinuousFlush()
		{
			while (mThreadContinue) 
			{
				Thread.Sleep(250);
				FlushThreadData();
			}
			FlushThreadData();
		}

		/// <summary>
		/// Destructor. (called by the garbage collector)
		/// </summary>
		~DataStore()
		{
			try
			{
				Flush();
			}
			catch {}
		}

		/// <summary>
		/// The thread setup just reads any leftover data into the buffers.
		/// </summary>
		public void FinishUp(HttpApplication inApp, Settings inSet)
		{
			Flush();
			if (mForm != null) 
			{
				mForm.ClearData();
				if (inSet.Advanced.EnableLargeUploads) 
				{
					// The form is passed to the rest of the request through Context.Items only
					// when large uploads are on.
					inApp.Context.Items.Add(Multipart.Form.KeyName, mForm);
				}
			}
		}

		private static byte[] Flatten(ArrayList inList)
		{
			int index = 0;
			int i = 0;
			int len = 0;

			int count = inList.Count;
			for (i=0; i<count; i++) 
			{
				len += ((byte[]) inList[i]).Length;
			}
			
			byte[] result = new byte[len];
			byte[] current;
			for (i=0;i<count;i++)
			{
				current = (byte[]) inList[i];
				current.CopyTo(result, index);
				index += current.Length;
				// Entries are nulled as they are copied so each chunk can be collected while the
				// large result is held.
				inList[i] = null;
			}
			return result;
		}

		/// <summary>
		/// If the thread is running then stop it. Move over any contents 
		/// from the thread data queue into the regular buffers. A failure of the thread is raised here.
		/// </summary>
		private void Flush()
		{
			if (mThread != null) 
			{
				mThreadContinue = false;
				// Waits up to ten seconds for the worker to drain its queue before forcing it
				// down; the thread is dropped either way so later calls run synchronously.
				if ( !mThread.Join(10000) ) 
				{
					Log.UniqueError("ABCUpload thread failed to stop after ten seconds.");
					mThread.Abort();
				}
				mThread = null;
			}
			if (mThreadError != null)
			{
				throw mThreadError;
			}
		}

		private void FlushThreadData()
		{
			try 
			{
				byte[] buffer;
				while (true) 
				{
					lock (mThreadData.SyncRoot)
					{
						if (mThreadData.Count <= 0) 
						{
							break;
						}
						buffer = (byte[]) mThreadData[0];
						mThreadData.RemoveAt(0);
					}
					if (buffer != null)
					{
						AddSync(buffer);
					}
				}
			}
			catch (System.Exception e)
			{
				if (Settings.Current.Advanced.LogExceptions) 
				{
					Log.ExceptionDetails(e);
				}
				mThreadError = e;
			}
		}
		/// <summary>
		/// Retrieve the boundary text version from the start of the first data buffer.
		/// </summary>
		public string GetBoundary() 
		{
			Flush();
			string result = "";
			// When a form exists its content type replaces the value read from the first buffer.
			if (mData != null && mData.Count > 0) 
			{
				result = Multipart.Boundary.GetContentType(new MemoryStream((byte[]) mData[0]));
			}
			if (mForm != null) 
			{
				result = mForm.ContentType;
			}
			return result;
		}

		/// <summary>
		/// Return the uploaded data as a single concatenated buffer.
		/// </summary>
		public byte[] GetUploadData(int inBytesTotalHint)
		{
			Flush();
			if (mData != null) 
			{
				return Flatten(mData);
			}
			else if (mForm != null) 
			{
				return mForm.GetData(inBytesTotalHint);
			}
			else 
			{
				return null;
			}
		}

		/// <summary>
		/// Look at the setting and decide which buffers need to be enabled.
		/// </summary>
		public void Init(Settings inSet, int inCodePage)
		{
			// Exactly one buffer path is used: the multipart form for large or corrupt uploads,
			// otherwise a plain list of chunks.
			if (inSet.Advanced.EnableLargeUploads || inSet.Advanced.FixCorruptUploads) 
			{
				mForm = new Multipart.Form(inCodePage, inSet.Advanced.EnableLargeUploads, false, inSet.Advanced.Optimization);
				if (inSet.Advanced.MultiThreaded) 
				{
					// Queue and flag are set before Start so the thread never sees them unset.
					mThreadContinue = true;
					mThreadData = new ArrayList();
					mThread = new Thread(new ThreadStart(this.ContinuousFlush));
					mThread.Start();
				}
			}
			else 
			{
				mData = new ArrayList();
			}
		}
	}
}
