using System;
using System.IO;
using System.Text;

namespace WebSupergoo.ABCUpload6
{
	/// <summary>
	/// A readable, seekable window on another stream. Position counts from the start of the
	/// window, whatever the position of the stream beneath, and a read past the end of that stream
	/// returns fewer bytes rather than throwing. Multi-byte values are read big-endian, as MacBinary
	/// and resource forks store them.
	/// </summary>
	internal class SuperStream : Stream
	{
		private long			mLength;
		private long			mOffset;
		private long			mPosition;
		private Stream			mStream;

		public SuperStream(Stream inStream)
		{
			mStream				= inStream;
			mOffset				= 0;
			mLength				= inStream.Length;
			mPosition			= 0;
		}

		public SuperStream(SuperStream inStream, int inOffset, int inLength)
		{
			// A window on a window reads the stream beneath directly, so the outer window's
			// Position is never moved.
			mStream				= inStream.mStream;
			mOffset				= inStream.mOffset + inOffset;
			mLength				= inLength;
			mPosition			= 0;
		}

		public bool EqualStr(byte[] inStr)
		{
			long save			= mPosition;
			byte[] buf			= new byte[inStr.Length];
			int len				= Read(buf,0,buf.Length);

			mPosition			= save;

			if (len != inStr.Length) return false;

			for (int i=0;i<len;i++)
			{
				if (buf[i] != inStr[i]) return false;
			}

			return true;
		}

		/// <summary>
		/// Searches from Position. On a match returns where it starts and leaves Position just after
		/// it; otherwise returns -1 and leaves Position where it was.
		/// </summary>
		public long FindStr(byte[] inStr)
		{
			long save			= mPosition;
			long start			= mPosition;
			int len				= inStr.Length;
			byte[] buf			= new byte[Math.Min(Math.Max(mLength - start,0),0x10000) + len];

			while (start + len <= mLength)
			{
				mPosition		= start;
				int got			= Read(buf,0,buf.Length);

				for (int i=0;i+len<=got;i++)
				{
					int j = 0;

					while (j < len && buf[i+j] == inStr[j])
					{
						j++;
					}

					if (j == len)
					{
						mPosition	= start + i + len;
						return start + i;
					}
				}

				if (got < buf.Length) break;

				// The next block overlaps this one, so a match across the two is still seen.
				start			+= got - len + 1;
			}

			mPosition			= save;
			return -1;
		}

		public byte GetBYTE()
		{
			return GetBytes(1)[0];
		}

		public ushort GetMacWORD()
		{
			byte[] b			= GetBytes(2);

			return (ushort)((b[0] << 8) | b[1]);
		}

		public int GetMacLONG()
		{
			return (int)GetMacDWORD();
		}

		public uint GetMacDWORD()
		{
			return BytesToDWORD(GetBytes(4));
		}

		private static uint BytesToDWORD(byte[] inBytes)
		{
			return ((uint)inBytes[0] << 24) | ((uint)inBytes[1] << 16) | ((uint)inBytes[2] << 8) | inBytes[3];
		}

		public uint GetOSType()
		{
			return GetMacDWORD();
		}

		/// <summary>
		/// Reads inCount bytes at Position and moves past them; bytes beyond the stream read as 0.
		/// </summary>
		private byte[] GetBytes(int inCount)
		{
			byte[] buf			= new byte[inCount];

			Read(buf,0,inCount);
			return buf;
		}

		public static uint StringToOSType(string inType)
		{
			return BytesToDWORD(Encoding.ASCII.GetBytes(inType));
		}

		public static string OSTypeToString(uint inType)
		{
			return Encoding.ASCII.GetString(OSTypeToBytes(inType));
		}

		public static byte[] OSTypeToBytes(uint inType)
		{
			return new byte[] {(byte)(inType >> 24),(byte)(inType >> 16),(byte)(inType >> 8),(byte)inType};
		}

		/// <summary>
		/// The window's bytes as ASCII text; Position is unchanged.
		/// </summary>
		public override string ToString()
		{
			long save			= mPosition;
			byte[] buf			= new byte[mLength];

			mPosition			= 0;
			Read(buf,0,buf.Length);
			mPosition			= save;

			return Encoding.ASCII.GetString(buf);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int total			= 0;
			int got				= 0;

			if (count > mLength - mPosition)
			{
				count			= (int)Math.Max(0,mLength - mPosition);
			}

			if (count > 0)
			{
				mStream.Position	= mOffset + mPosition;
			}

			while (total < count && (got = mStream.Read(buffer,offset + total,count - total)) > 0)
			{
				total			+= got;
			}

			mPosition			+= total;
			return total;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (origin == SeekOrigin.Current)
			{
				offset			+= mPosition;
			}
			else if (origin == SeekOrigin.End)
			{
				offset			+= mLength;
			}

			mPosition			= offset;
			return mPosition;
		}

		public override bool CanRead
		{
			get {return true;}
		}

		public override bool CanSeek
		{
			get {return true;}
		}

		public override bool CanWrite
		{
			get {return false;}
		}

		public override long Length
		{
			get {return mLength;}
		}

		public override long Position
		{
			get {return mPosition;}
			set {mPosition = value;}
		}

		public override void Flush()
		{
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
