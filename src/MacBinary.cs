/*
 * Reads a MacBinary file held in a SuperStream. SetData parses the 128-byte header for the fork
 * lengths, two attribute bytes and the Mac type and creator codes. The data and resource forks are
 * then exposed as SuperStreams built over the same source stream. The data fork starts right after
 * the header, and the resource fork is expected after the data fork rounded up to a multiple of
 * 128 bytes. When RezFork rejects that offset, FindRezFork searches nearby offsets. IsOK checks
 * the parsed header and runs that search, and the fork offset and both fork streams stay cached
 * until the next SetData.
 */
namespace WebSupergoo.ABCUpload6
{
    using System.IO;

    internal class MacBinary
    {
        private byte mAttr1 = 0;
        private byte mAttr2 = 0;
        /// <summary>
        /// Stays -1 until SetData reads a header of at least 128 bytes, then becomes 0x80.
        /// </summary>
        private int mDataFork = -1;
        private int mDataLen = -1;
        private SuperStream mDataStream = null;
        private uint mMacCreator = 0;
        private uint mMacType = 0;
        private string mMIMEType = null;
        /// <summary>
        /// Bytes between the end of the data fork and the next 128-byte boundary, or -1 without a
        /// header.
        /// </summary>
        private int mPadding = -1;
        /// <summary>
        /// -1 means the search has not run yet; 0 means FindRezFork accepted no offset, which IsOK
        /// treats as failure and which GetRezFork does not retry.
        /// </summary>
        private int mRezFork = -1;
        private int mRezLen = -1;
        private SuperStream mRezStream = null;
        private SuperStream mStream = null;

        public MacBinary()
        {
        }

        /// <summary>
        /// Returns the resource fork offset, or 0 when RezFork.IsOK accepts none of the candidates.
        /// The padded offset is tried first, then a byte-by-byte scan.
        /// </summary>
        private int FindRezFork()
        {
            RezFork fork = new RezFork();
            int step = 0;
            int steps = 0;
            // With a 300-byte data fork the padding is 84, so the first try is 128 + 300 + 84 =
            // 512.
            int index = (this.mDataFork + this.mDataLen) + this.mPadding;
            fork.SetData(new SuperStream(this.mStream, index, this.mRezLen));
            if (fork.IsOK())
            {
                return index;
            }
            index = this.mDataFork + this.mDataLen;
            // The scan starts at the unpadded end and covers the padding plus one more 128-byte
            // block, capped at the bytes after the header and data fork. For the 300-byte example
            // that is 212 offsets starting at 428.
            steps = this.mPadding + 0x80;
            if (steps > ((this.Length - 0x80) - this.mDataLen))
            {
                steps = (this.Length - 0x80) - this.mDataLen;
            }
            for (step = 1; step <= steps; step++)
            {
                fork.SetData(new SuperStream(this.mStream, index, this.mRezLen));
                if (fork.IsOK())
                {
                    return index;
                }
                index++;
            }
            return 0;
        }

        private SuperStream GetDataStream()
        {
            // A negative offset or length, left by a stream shorter than a header, gives an empty
            // stream at offset 0 instead of a negative range.
            int index = this.mDataFork;
            int length = this.mDataLen;
            if ((index < 0) || (length < 0))
            {
                index = length = 0;
            }
            return new SuperStream(this.mStream, index, length);
        }

        public string GetFileXt()
        {
            return MacFileType.InferFileType(this.mMacType, this.mMacCreator);
        }

        public int GetRezFork()
        {
            if (this.mRezFork < 0)
            {
                this.mRezFork = this.FindRezFork();
            }
            return this.mRezFork;
        }

        private SuperStream GetRezStream()
        {
            // The offset comes from GetRezFork, so the first read of RezStream can trigger the
            // search.
            int index = this.GetRezFork();
            int length = this.mRezLen;
            if ((index < 0) || (length < 0))
            {
                index = length = 0;
            }
            return new SuperStream(this.mStream, index, length);
        }

        public bool IsOK()
        {
            // The MIME type passes when it is null, empty or application/x-macbinary. The checks
            // after it require the data fork and the located resource fork to end within the
            // stream.
            if (((this.mMIMEType != "application/x-macbinary") && (this.mMIMEType != "")) && (this.mMIMEType != null))
            {
                return false;
            }
            if (this.mStream == null)
            {
                return false;
            }
            if (this.Length < 0x80)
            {
                return false;
            }
            if (this.mDataLen < 0)
            {
                return false;
            }
            if (this.mRezLen < 0)
            {
                return false;
            }
            if ((this.mDataFork + this.mDataLen) > this.Length)
            {
                return false;
            }
            // This runs and caches the resource fork search, so IsOK has to come after SetData.
            int rezFork = this.GetRezFork();
            if (rezFork == 0)
            {
                return false;
            }
            if ((rezFork + this.mRezLen) > this.Length)
            {
                return false;
            }
            return true;
        }

        public void SetData(SuperStream inStream, string inMIMEType)
        {
            // Replacing the stream clears both cached fork streams, and setting mRezFork to -1
            // clears the cached offset, so all of them are rebuilt for the new data.
            this.mStream = inStream;
            this.mDataStream = this.mRezStream = null;
            this.mMIMEType = inMIMEType;
            if (this.mStream.Length >= 0x80L)
            {
                this.mDataFork = 0x80;
                this.mRezFork = -1;
                // Header fields are read at fixed offsets, and each read moves the stream
                // position, so every read seeks first.
                this.mStream.Position = 0x53L;
                this.mDataLen = this.mStream.GetMacLONG();
                this.mStream.Position = 0x57L;
                this.mRezLen = this.mStream.GetMacLONG();
                // Rounds the data fork up to a 128-byte boundary: 300 % 128 = 44 gives padding 84,
                // and an exact multiple such as 256 gives 0.
                this.mPadding = ((this.mDataLen % 0x80) != 0) ? (0x80 - (this.mDataLen % 0x80)) : 0;
                this.mStream.Position = 0x49L;
                this.mAttr1 = this.mStream.GetBYTE();
                this.mStream.Position = 0x65L;
                this.mAttr2 = this.mStream.GetBYTE();
                this.mStream.Position = 0x41L;
                this.mMacType = this.mStream.GetOSType();
                this.mStream.Position = 0x45L;
                this.mMacCreator = this.mStream.GetOSType();
            }
            else
            {
                // Under 128 bytes there is no header, so every offset and length becomes -1, and
                // IsOK rejects the stream.
                this.mPadding = this.mRezLen = this.mDataLen = this.mRezFork = this.mDataFork = -1;
                this.mAttr1 = this.mAttr2 = 0;
                this.mMacType = this.mMacCreator = 0;
            }
        }

        public byte Attr1
        {
            get
            {
                return this.mAttr1;
            }
        }

        public byte Attr2
        {
            get
            {
                return this.mAttr2;
            }
        }

        /// <summary>
        /// Built on first access and kept until SetData is called again.
        /// </summary>
        public Stream DataStream
        {
            get
            {
                if (this.mDataStream == null)
                {
                    this.mDataStream = this.GetDataStream();
                }
                return this.mDataStream;
            }
        }

        public int Length
        {
            get
            {
                // Truncates the stream length to int, and needs SetData to have set a stream
                // first.
                return (int)this.mStream.Length;
            }
        }

        public uint MacCreator
        {
            get
            {
                return this.mMacCreator;
            }
        }

        public uint MacType
        {
            get
            {
                return this.mMacType;
            }
        }

        /// <summary>
        /// Built on first access and kept until SetData is called again.
        /// </summary>
        public Stream RezStream
        {
            get
            {
                if (this.mRezStream == null)
                {
                    this.mRezStream = this.GetRezStream();
                }
                return this.mRezStream;
            }
        }
    }
}
