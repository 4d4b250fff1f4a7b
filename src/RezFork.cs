namespace WebSupergoo.ABCUpload6
{
	/// <summary>
	/// This code is based on a macromedia tech note as described here:
	/// http://www.macromedia.com/support/director/ts/documents/resource_fork.htm
	/// </summary>
	internal class RezFork
	{
		private ResData			mData;
		private ResHeader		mHeader;
		private ResMap			mMap;
		private ResRef			mRFL;
		private ResType			mRTL;
		private SuperStream		mStream;

		public RezFork()
		{
			mStream = null;
			mHeader = new ResHeader();
			mMap = new ResMap();
			mRTL = new ResType();
			mRFL = new ResRef();
			mData = new ResData();
		}

		/// <summary>
		/// This is used to find the contents of a particular resource param.
		/// </summary>
		public void GetRezByID(uint inType, ushort inID, out int outData, out int outLen)
		{
			// Every range below is checked by its own last byte against the last valid byte index
			// so no read falls outside the stream; a range may end with the stream.
			int last =  (int) (mStream.Length - 1);
			int numTypes = 0;
			int numRes = 0;
			int i;
			
			outData = outLen = 0;

			mMap.SetData(mStream, mHeader.resmap_offset);
			if (mMap.offset + mHeader.resmap_length - 1 > last)
			{
				return;
			}

			// The type list starts two bytes past the offset stored in the map, skipping its count
			// word.
			mRTL.SetData(mStream, mMap.offset + mMap.resourcetypelist_offset + 2);
			if (mRTL.offset > last)
			{
				return;
			}
			
			numTypes = mMap.numtypes_zbased + 1;
			if (mRTL.offset + mRTL.size * numTypes - 1 > last)
			{
				return;
			}

			mRFL.offset = 0;
			for (i=0; i < numTypes; i++)
			{
				if (mRTL.restype == inType)
				{
					// The reference list offset is taken from the type-list start, the count word
					// that the map's type list offset points to.
					mRFL.SetData(mStream, mMap.offset + mMap.resourcetypelist_offset + mRTL.referencelist_offset);
					numRes = mRTL.numres_zbased + 1;
					break;
				}
				mRTL.SetData(mStream, mRTL.offset + mRTL.size);
			}
			// An offset of zero means no matching type was found; zero cannot be a valid position
			// because the header occupies it.
			if (mRFL.offset == 0 || mRFL.offset + mRFL.size * numRes - 1 > last)
			{
				return;
			}

			mData.offset = 0;
			for (i=0; i < numRes; i++)
			{
				if (mRFL.resid == inID)
				{
					mData.SetData(mStream, mHeader.resdata_offset + mRFL.attr_data_offset);
					break;
				}
				mRFL.SetData(mStream, mRFL.offset + mRFL.size);
			}
			// Outputs stay zero unless the whole resource body lies inside the stream.
			if (mData.offset == 0 || mData.res_length < 0 || mData.offset + mData.size + mData.res_length - 1 > last)
			{
				return;
			}

			// The data entry starts with a four-byte length, so the body follows it.
			outData = mData.offset + mData.size;
			outLen = mData.res_length;
		}

		/// <summary>
		/// This is used to check if the datastructure is valid. It is primarily 
		/// designed to detect corrupted resource forks.
		/// </summary>
		public bool IsOK()
		{	
			// Forks shorter than the 16-byte header or with offsets pointing into it are rejected.
			if (mStream.Length < mHeader.size)
			{
				return false;
			}
			if (mHeader.resdata_offset < mHeader.size)
			{
				return false;
			}
			if (mHeader.resmap_offset < mHeader.size)
			{
				return false;
			}
			if (mHeader.resdata_length < 0)
			{
				return false;
			}
			if (mHeader.resmap_length < 0)
			{
				return false;
			}

			// Data and map may come in either order, but they must not overlap and the later one
			// must end exactly at the end of the stream.
			if (mHeader.resdata_offset <= mHeader.resmap_offset)
			{
				if (mHeader.resdata_offset + mHeader.resdata_length > mHeader.resmap_offset)
				{
					return false;
				}
				if (mHeader.resmap_offset + mHeader.resmap_length != mStream.Length)
				{
					return false;
				}
			}
			else
			{
				if (mHeader.resmap_offset + mHeader.resmap_length > mHeader.resdata_offset)
				{
					return false;
				}
				if (mHeader.resdata_offset + mHeader.resdata_length != mStream.Length)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Sets the default datastructure from the provided stream.
		/// </summary>
		public void SetData(SuperStream inStream)
		{
			mStream = inStream;
			mHeader.SetData(inStream, 0);
		}

		class ResData 
		{
			public int offset;
			public int res_length;
			public int size;
			
			public void SetData(SuperStream inStream, int inOffset) 
			{
				size = 4;
				offset = inOffset;
				inStream.Position = offset;
				res_length = inStream.GetMacLONG();
			}
		}

		class ResHeader
		{
			public int offset;
			public int resdata_length;
			public int resdata_offset;
			public int resmap_length;
			public int resmap_offset;
			public int size;

			public void SetData(SuperStream inStream, int inOffset) 
			{
				size = 16;
				offset = inOffset;
				inStream.Position = offset;
				resdata_offset = inStream.GetMacLONG();
				inStream.Position = offset + 4;
				resmap_offset = inStream.GetMacLONG();
				inStream.Position = offset + 8;
				resdata_length = inStream.GetMacLONG();
				inStream.Position = offset + 12;
				resmap_length = inStream.GetMacLONG();
			}
		}

		class ResMap
		{
			public ushort numtypes_zbased;
			public int offset;
			public ushort resourcetypelist_offset;

			public void SetData(SuperStream inStream, int inOffset) 
			{
				offset = inOffset;
				// Fields are read at fixed offsets within the map header, all big-endian via the
				// GetMac readers.
				inStream.Position = offset + 24;
				resourcetypelist_offset = inStream.GetMacWORD();
				inStream.Position = offset + 28;
				numtypes_zbased = inStream.GetMacWORD();
			}
		}

		class ResRef 
		{
			public int attr_data_offset;
			public int offset;
			public ushort resid;
			public int size;

			public void SetData(SuperStream inStream, int inOffset) 
			{
				size = 12;
				offset = inOffset;
				inStream.Position = offset;
				resid = inStream.GetMacWORD();
				inStream.Position = offset + 4;
				attr_data_offset = inStream.GetMacLONG();
				// The high byte holds the attributes; only the low 24 bits hold the data offset,
				// which GetRezByID adds to the data base.
				attr_data_offset &= 0xffffff;
			}
		}

		class ResType
		{
			public ushort numres_zbased;
			public int offset;
			public ushort referencelist_offset;
			public uint restype;
			public int size;

			public void SetData(SuperStream inStream, int inOffset)
			{
				size = 8;
				offset = inOffset;
				inStream.Position = offset;
				restype = inStream.GetMacDWORD();
				inStream.Position = offset + 4;
				numres_zbased = inStream.GetMacWORD();
				inStream.Position = offset + 6;
				referencelist_offset = inStream.GetMacWORD();
			}
		}
	}
}
