using System;

namespace WebSupergoo.ABCUpload6
{
	internal class StateInfo
	{
		private int			mBytesDone;
		private int			mBytesTotal;
		private int			mDataIndex;
		private int[]		mDataSize;
		private DateTime[]	mDataTime;
		private byte[]		mFileName;
		private bool		mFinished;
		private int			mID;
		private string		mNote;
		private bool		mStarted;
		private DateTime	mStartTime;
		private DateTime	mTouchTime;

		public StateInfo(int inID, string inNote, int inChunkSize)
		{
			mID = inID;
			mBytesTotal = 0;
			mBytesDone = 0;
			mStarted = false;
			mFinished = false;
			mStartTime = DateTime.Now;
			mTouchTime = DateTime.Now;
			mNote = inNote;
			mFileName = new byte[0];

			int length = 1;
			// The rate window covers about 64 KB of chunks, e.g. a chunk size of 8192 gives 8
			// slots; out-of-range sizes fall back to a single slot.
			if (inChunkSize > 0 && inChunkSize < 65536) 
			{
				length = 65536 / inChunkSize;
			}
			mDataIndex = 0;
			mDataTime = new DateTime[length];
			for (int i=0; i<length; i++) 
			{
				mDataTime[i] = mTouchTime;
			}
			mDataSize = new int[length];
			for (int i=0; i<length; i++) 
			{
				mDataSize[i] = 0;
			}
		}

		public double BytesPerSecondAverage()
		{
			double result = 0;
			// The average is bytes done over the seconds since construction.
			double seconds = this.ElapsedMS / 1000;
			if (seconds > 0) 
			{
				result = mBytesDone / seconds;
			}
			return result;
		}

		public double BytesPerSecondCurrent()
		{
			double result = 0;

			// mDataIndex is the next slot to write, so the slot before it is the latest sample and
			// the one after that is the oldest still held.
			int oldest = mDataIndex - 1;
			if (oldest < 0) 
			{
				oldest = mDataTime.Length - 1;
			}
			int newest = oldest+1;
			if (newest >= mDataTime.Length) 
			{
				newest = 0;
			}
			// With a single slot both indices coincide, the span is zero and the current rate is
			// reported as 0.
			TimeSpan timeSpan = mDataTime[oldest].Subtract(mDataTime[newest]);
			double seconds = timeSpan.TotalSeconds;
			if (seconds <= 0) 
			{
				return result; // 0;
			}
			else 
			{
				int total = 0;
				int length = mDataSize.Length;
				for (int i=0; i<length; i++) 
				{
					total += mDataSize[i];
				}

				return total / seconds;
			}
		}

		public bool Expired()
		{
			// A state untouched for 60 seconds counts as expired; the getters below refresh it on
			// every read.
			DateTime compareTime = 
				mTouchTime.AddSeconds(60);
			return ( DateTime.Compare(compareTime, DateTime.Now) < 0 );
		}

		public double PercentDone()
		{
			double result = 0;
			if (mBytesDone == mBytesTotal && mFinished) 
			{
				result = 100;
			}
			else if (mBytesTotal > 0)
			{
				// Progress is capped at 95 until Finished is set with all bytes received, so 100
				// is reported only once the upload is marked complete.
				result = (double) mBytesDone / mBytesTotal * 95;
			}
			return (int) result;
		}

		/// <summary>
		/// This is a simple prediction, with all the weaknesses inherent to that.
		/// For instance it assumes a constant data rate to the server.
		/// </summary>
		public double SecondsLeft()
		{
			double result = 0;
			double elapsedMS = this.ElapsedMS;
			if (mBytesDone > 0) 
			{
				// Assumes a constant rate, e.g. 25 of 100 bytes in 10 s gives 4 × 10 − 10 = 30 s
				// left.
				result = (mBytesTotal * 1.0 / mBytesDone) * elapsedMS - elapsedMS;
			}
			return result / 1000;
		}

		public void SetState(int inDone, int inTotal)
		{
			// Each call records the growth since the previous call, so inDone is expected to be
			// cumulative.
			int size = inDone - mBytesDone;
			mBytesDone = inDone;
			mBytesTotal = inTotal;
			mStarted = true;
			mTouchTime = DateTime.Now;
			mDataTime[mDataIndex] = mTouchTime;
			mDataSize[mDataIndex] = size;
			if ( ++mDataIndex >= mDataTime.Length )
			{
				mDataIndex = 0;
			}
		}

		public void Touch()
		{
			mTouchTime = DateTime.Now;
		}

		public int BytesDone
		{
			get
			{
				Touch();
				return mBytesDone;
			}
		}
		
		public int BytesTotal
		{
			get
			{
				Touch();
				return mBytesTotal;
			}
		}
		public double ElapsedMS
		{
			get
			{
				Touch();
				TimeSpan span = DateTime.Now.Subtract(mStartTime);
				return span.TotalMilliseconds;
			}
		}
		public byte[] FileName
		{
			get
			{
				Touch();
				return mFileName;
			}
			set
			{
				mFileName = value;
			}
		}
		public bool Finished
		{
			get
			{
				Touch();
				return mFinished;
			}
			set
			{
				mFinished = value;
			}
		}
		public int ID
		{
			get
			{
				return mID;
			}
		}
		public string Note
		{
			get
			{
				Touch();
				return mNote;
			}
			set
			{
				mNote = value;
			}
		}
		public bool Started
		{
			get
			{
				Touch();
				return mStarted;
			}
		}
	}
}
