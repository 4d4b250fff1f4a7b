/*
 * Parses a multipart/form-data body that arrives in chunks, and can write it back out.
 * Form.AddData appends each chunk to a pending buffer and runs a state machine over it. The
 * machine gets the boundary through Boundary, then reads each part's header lines into a new Field
 * and passes the part's body bytes to that Field. It then drops the consumed bytes, so only an
 * unfinished tail waits for the next chunk. A Field keeps its body in memory or, when file dumping
 * is on and the part has a filename, writes it to a TempFile. Form.Serialize rebuilds a multipart
 * body from the fields, or writes the raw buffered bytes if no boundary was accepted.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Collections;

namespace WebSupergoo.ABCUpload6 
{
	internal class Multipart
	{
		private static byte[] sBoundary;
		private static string sContentType;
		private static byte[] sCRLF;
		private static byte[] sDashDash;
		/// <summary>
		/// Written ahead of a temp file's path when a dumped file's bytes are not copied back into
		/// the serialized body.
		/// </summary>
		private static byte[] sFileReplacement;

		static Multipart()
		{
			sCRLF = System.Text.Encoding.ASCII.GetBytes("\r\n");
			sDashDash = System.Text.Encoding.ASCII.GetBytes("--");
			sFileReplacement = System.Text.Encoding.ASCII.GetBytes("Uploaded File At:");
			sBoundary = System.Text.Encoding.ASCII.GetBytes("boundary=");
			sContentType = "multipart/form-data; boundary=";
		}


		/// <summary>
		/// Finds the part delimiter of a body, both in full and as a shorter search key, and turns
		/// it back into a Content-Type header value.
		/// </summary>
		internal class Boundary
		{
			public static string GetContentType(Stream inStream)
			{
				return Boundary.GetContentType(GetMultipartBoundary(inStream));
			}

			/// <summary>
			/// Returns "" for a null boundary or one no longer than two bytes. Otherwise it drops
			/// the first two bytes, the delimiter's leading dashes, so "--XyZ" gives
			/// "multipart/form-data; boundary=XyZ".
			/// </summary>
			public static string GetContentType(byte[] inBoundary)
			{
				if (!(inBoundary != null && inBoundary.Length > Multipart.sDashDash.Length)) return "";

				byte[] bound = new byte[inBoundary.Length - Multipart.sDashDash.Length];
				Array.Copy(inBoundary,Multipart.sDashDash.Length,bound,0,inBoundary.Length - Multipart.sDashDash.Length);
				inBoundary = bound;

				return Multipart.sContentType + Encoding.ASCII.GetString(inBoundary);
			}

			/// <summary>
			/// Returns the delimiter as it appears in the body. The bytes run from the first "--"
			/// up to the next CRLF. An empty array means no "--" or no CRLF was found yet.
			/// </summary>
			public static byte[] GetMultipartBoundary(Stream inStream)
			{
				SuperStream ss = new SuperStream(inStream);
				byte[] buf = new byte[0];
				long start					= 0;
				long end					= 0;
				long len					= 0;
				bool altstart = false;
			
				start = ss.FindStr(Multipart.sDashDash);

				if (start >= 0)
				{
					end = ss.FindStr(Multipart.sCRLF);

					if (end < 0)
					{
						return buf;
					}
					else
					{
						// When "boundary=" sits just before the dashes, the line is a header
						// parameter, not a body delimiter. The delimiter is then "--" plus the
						// parameter, so "boundary=--abc\r\n" yields "----abc".
						if (start >= Multipart.sBoundary.Length)
						{
							ss.Position = start - Multipart.sBoundary.Length;
					
							if (ss.EqualStr(Multipart.sBoundary))
							{
								altstart = true;
							}
						}
					
						ss.Position = start;
						len = end - start;

						if (altstart)
						{
							len += Multipart.sDashDash.Length;
						}

						buf = new byte[len];

						if (altstart)
						{
							Multipart.sDashDash.CopyTo(buf,0);
							ss.Read(buf,Multipart.sDashDash.Length,(int)len - Multipart.sDashDash.Length);
						}
						else
						{
							ss.Read(buf,0,(int)len);
						}
					}
				}
			
				return buf;
			}

			/// <summary>
			/// Returns at most the first 32 bytes of the delimiter as a search key. If that prefix
			/// is not in the stream, it retries without the first two bytes. If that also fails, or
			/// the key is too short to trim, it returns an empty array.
			/// </summary>
			public static byte[] GetSafeMultipartBoundary(Stream inStream)
			{
				SuperStream ss = new SuperStream(inStream);
				byte[] buf = GetMultipartBoundary(inStream);
				long result					= 0;

				if (buf.Length > 32)
				{
					byte[] buf2 = new byte[32];
					Array.Copy(buf,0,buf2,0,32);
					buf = buf2;
				}

				ss.Position = 0;
				result = ss.FindStr(buf);

				if (result < 0 && buf.Length > Multipart.sDashDash.Length)
				{
					byte[] buf2 = new byte[buf.Length - Multipart.sDashDash.Length];
					Array.Copy(buf,Multipart.sDashDash.Length,buf2,0,buf.Length - Multipart.sDashDash.Length);
					buf = buf2;

					ss.Position = 0;
					result = ss.FindStr(buf);

					if (result < 0)
					{
						buf = new byte[0];
					}
				}

				return buf;
			}
		}
	
		/// <summary>
		/// One part of the form. It holds the part's raw header lines, its parsed name, filename
		/// and MIME type, and its body as queued chunks or as a temp file.
		/// </summary>
		internal class Field
		{
			private ArrayList			mAttributes;
			/// <summary>
			/// Body chunks not yet serialized or written to the temp file. mDataLen counts every
			/// byte added, including bytes already flushed or discarded.
			/// </summary>
			private ArrayList			mData;
			private long				mDataLen;
			private bool				mDumpFiles;
			private string				mFieldName;
			private byte[]				mFileName;
			private string				mMIMEType;
			private bool				mReserialize;
			private TempFile			mTempFile;

			public Field(bool inDumpFiles,bool inReserializeFiles)
			{
				mDumpFiles			= inDumpFiles;
				mReserialize		= inReserializeFiles;
				mFileName			= null;
				mFieldName			= null;
				mMIMEType			= null;
				mAttributes			= new ArrayList();
				mData				= new ArrayList();
				mTempFile			= null;
				mDataLen			= 0;
			}

			/// <summary>
			/// ProcessAttribute must run before MakeTempFile, because the temp file is created only
			/// once a filename has been parsed.
			/// </summary>
			public void AddAttribute(byte[] inAttribute, int inCodePage) 
			{
				mAttributes.Add(inAttribute);
						
				ProcessAttribute(inAttribute, inCodePage);
				MakeTempFile();
			}

			/// <summary>
			/// Once a temp file exists, every chunk queued so far is written out at once, so mData
			/// stays empty for file parts.
			/// </summary>
			public void AddData(byte[] inData)
			{
				mDataLen += inData.Length;

				mData.Add(inData);

				if (mTempFile != null)
				{
					WriteData();
				}
				// Applies only when dumping is on and there is no temp file, which means a part
				// without a filename. Past 67,108,864 bytes, the queued chunks are dropped.
				// mDataLen is not reset, so every later chunk is dropped as well.
				if (mDumpFiles && (mTempFile == null) && (mDataLen > 0x4000000))
				{
					Log.UniqueError("Large corrupt upload detected. Flushing data store.");
					mData.Clear();
				}
			}

			public void AddData(SuperStream inStream, long inLen)
			{
				if (inLen > 0)
				{
					byte[] buf = new byte[inLen];

					inStream.Read(buf,0,(int)inLen);
					AddData(buf);
				}
			}

			/// <summary>
			/// Keeps the temp file. ClearFiles keeps the queued chunks, so Form.Clear calls both.
			/// </summary>
			public void ClearData()
			{
				mAttributes.Clear();
				mData.Clear();
			}

			public void ClearFiles()
			{
				mAttributes.Clear();

				if (mTempFile != null)
				{
					mTempFile.Dispose();
				}

				mTempFile = null;
			}

			/// <summary>
			/// Closes only the temp file's stream. Serialize can still read the file or write its
			/// Path.
			/// </summary>
			public void Finish()
			{
				if (mTempFile != null)
				{
					mTempFile.CloseStream();
				}
			}

			public long DataLength
			{
				get {return mDataLen;}
			}

			public string FieldName
			{ 
				get {return mFieldName;}
			}
			
			public byte[] FileName
			{ 
				get {return mFileName;}
			}

			/// <summary>
			/// True whenever the filename attribute produced a value, even an empty one.
			/// </summary>
			public bool IsFileField
			{
				get {return mFileName != null;}
			}

			public string MIMEType
			{
				get {return mMIMEType;}
			}

			/// <summary>
			/// Returns the bytes between the quote found after inValueName and "=", and the next
			/// "\";". Example: a quote at 10 and "\";" at 14 give 11..13, three bytes. Returns null
			/// when the quote is missing or the length comes out negative.
			/// </summary>
			private byte[] GetAttributeValue(SuperStream inStream, string inValueName)
			{
				byte[] name				= Encoding.ASCII.GetBytes(inValueName);
				byte[] value			= null;
				long result				= 0;
				long end				= 0;
				long len				= 0;

				result = inStream.FindStr(name);
				result = inStream.FindStr(Encoding.ASCII.GetBytes("="));
				result = inStream.FindStr(Encoding.ASCII.GetBytes("\""));

				// Only the quote search is checked; failures of the name and "=" searches are not
				// seen.
				if (result < 0) return null;

				end = inStream.FindStr(Encoding.ASCII.GetBytes("\";"));

				// With no "\";" after it, the value is taken to end one byte before the stream's
				// last byte, as for a final filename="x" parameter.
				if (end < 0)
				{
					end = inStream.Length - 1;
				}

				result++;
				end--;
				len = end - result + 1;

				if (len < 0) return null;

				value = new byte[len];
				inStream.Position = result;
				inStream.Read(value,0,(int)len);

				return value;
			}

			/// <summary>
			/// Creates a temp file only for a file part while dumping is on. If the file is not
			/// writable, dumping is turned off for this field, so later chunks stay in memory.
			/// </summary>
			private void MakeTempFile()
			{
				if (mDumpFiles && (mFileName != null) && (mTempFile == null))
				{
					mTempFile = new TempFile();

					if (!mTempFile.Writable)
					{
						mDumpFiles = false;
						mTempFile = null;
						Log.UniqueError("Unable to create temporary file. ");
					}
				}
			}

			/// <summary>
			/// The lower-cased text of the line is matched by prefix. The field name is decoded
			/// with the form's code page, while the filename is kept as raw bytes.
			/// </summary>
			private void ProcessAttribute(byte[] inData, int inCodePage)
			{
				SuperStream ss					= new SuperStream(new MemoryStream(inData));
				string name						= ss.ToString().ToLower();

				if (name.StartsWith("content-disposition:"))
				{
					mFieldName					= HTTPUtils.Decode(GetAttributeValue(ss,"name"),inCodePage);
					mFileName					= GetAttributeValue(ss,"filename");
				}
				else if (name.StartsWith("content-type:"))
				{
					// Because the whole line was lower-cased, the stored MIME type is lower-case
					// too.
					mMIMEType					= name.Substring(name.IndexOf(":") + 1).Trim();
				}
			}

			/// <summary>
			/// Writes the header lines, a blank line, the body and a closing CRLF. The caller
			/// writes the delimiter first.
			/// </summary>
			public void Serialize(Stream inStream)
			{
				for (int i=0;i<mAttributes.Count;i++)
				{
					byte[] b				= (byte[])mAttributes[i];

					inStream.Write(b,0,b.Length);
					inStream.Write(Multipart.sCRLF,0,Multipart.sCRLF.Length);			
				}

				inStream.Write(Multipart.sCRLF,0,Multipart.sCRLF.Length);
			
				// Queued chunks take precedence. A temp file is used only when nothing is queued,
				// which holds for dumped file parts.
				if (mData.Count > 0)
				{
					for (int i=0;i<mData.Count;i++)
					{
						byte[] b			= (byte[])mData[i];

						inStream.Write(b,0,b.Length);

						// Each chunk is released as soon as it is written.
						mData[i] = null;
					}
				}
				else if (mTempFile != null)
				{
					if (mReserialize)
					{
						FileUtils.StreamToStream(mTempFile.FileStream,inStream);
					}
					else
					{
						inStream.Write(Multipart.sFileReplacement,0,Multipart.sFileReplacement.Length);

						byte[] b				= Encoding.ASCII.GetBytes(mTempFile.Path);
					
						inStream.Write(b,0,b.Length);	
					}
				}

				inStream.Write(Multipart.sCRLF,0,Multipart.sCRLF.Length);
			}

			public TempFile TempFile
			{
				get {return mTempFile;}
			}

			/// <summary>
			/// Moves every queued chunk into the temp file and empties the queue. A write error is
			/// logged and then rethrown to the caller of AddData.
			/// </summary>
			private void WriteData()
			{
				try 
				{
					FileStream fs				= mTempFile.FileStream;

					for (int i=0;i<mData.Count;i++)
					{
						byte[] b = (byte[])mData[i];
						fs.Write(b,0,b.Length);
					}
	
					mData.Clear();
				}

				catch (Exception e)
				{
					Log.UniqueError("Unable to write temporary file \"", mTempFile.Path + "\". " + e.Message);
					throw;
				}
			}
		}
	
		/// <summary>
		/// Incremental parser for one request body. Chunks go in through AddData, and the result
		/// comes out through Serialize or GetData.
		/// </summary>
		internal class Form
		{
			/// <summary>
			/// Invalid and GetBoundary both leave the whole buffer unconsumed. The other states
			/// walk a part: delimiter, header lines, then body.
			/// </summary>
			private enum State 
			{
				Invalid						= 0,
				GetBoundary					= 1,
				FindFirstBoundary			= 2,
				FindStartOfData				= 3,
				ReadAttribute				= 4,
				ReadData					= 5
			}

			/// <summary>
			/// Full delimiter, used when serializing. mBoundarySafe is the search key from
			/// GetSafeMultipartBoundary.
			/// </summary>
			private byte[]					mBoundaryFull;
			private byte[]					mBoundarySafe;
			/// <summary>
			/// Bytes received but not yet consumed. A null value means nothing is pending.
			/// </summary>
			private byte[]					mBuffer;
			private int						mCodePage;
			private Field					mCurrentItem;
			private bool					mDumpFiles;
			private ArrayList				mFields;
			private bool					mOptimize;
			private bool					mReserialize;
			private State					mState;

			public Form(int inCodePage,bool inDumpFiles,bool inReserializeFiles,bool inOptimize)
			{
				mCodePage					= inCodePage;
				mDumpFiles					= inDumpFiles;
				mReserialize				= inReserializeFiles;
				mOptimize					= inOptimize;
				mFields						= new ArrayList();
				mBoundaryFull				= null;
				mBoundarySafe				= null;
				mBuffer						= null;
				mState						= State.GetBoundary;
				mCurrentItem				= null;
			}

			/// <summary>
			/// The first chunk is adopted as it is. Later ones are concatenated, so 10 pending
			/// bytes plus a 90-byte chunk make a new 100-byte array.
			/// </summary>
			private void AddBuffers(byte[] inBuffer)
			{
				if (mBuffer == null)
				{
					mBuffer					= inBuffer;
				}
				else
				{
					byte[] b				= new byte[mBuffer.Length + inBuffer.Length];

					mBuffer.CopyTo(b,0);
					inBuffer.CopyTo(b,mBuffer.Length);
				
					mBuffer					= b;
				}
			}

			public void AddData(byte[] inBuffer)
			{
				bool processbuffers			= true;

				AddBuffers(inBuffer);

				SuperStream ss				= new SuperStream(new MemoryStream(mBuffer));
				long start = 0;
				long end = 0;
				long len = 0;

				// Fast path: when IsAllData finds no possible delimiter, the whole buffer goes to
				// the current field and is fully consumed.
				if (mOptimize && mState == Multipart.Form.State.ReadData && IsAllData(mBoundarySafe,mBuffer,0))
				{
					CurrentField.AddData(mBuffer);
					ss.Position = ss.Length;
					processbuffers = false;
				}

				while (processbuffers)
				{
					switch (mState)
					{
						// Position 0 keeps everything, so an invalid body is buffered whole and
						// later written back raw.
						case State.Invalid:
						{
							ss.Position				= 0;
							processbuffers			= false;
						}
						break;

						case State.GetBoundary:
						{
							// Until both forms of the boundary are found, the state stays
							// GetBoundary and the buffer is kept, so the next chunk is searched
							// from the start again.
							mBoundaryFull			= Boundary.GetMultipartBoundary(ss);
							mBoundarySafe			= Boundary.GetSafeMultipartBoundary(ss);
							processbuffers			= (mBoundaryFull.Length > 0 && mBoundarySafe.Length > 0);
							ss.Position				= 0;

							if (processbuffers)
							{
								mState				= State.FindFirstBoundary;
							}
						}
						break;
						
						case State.FindFirstBoundary:
						{
							// Without the search key in the buffer, the body is treated as not
							// multipart for good.
							end						= ss.FindStr(mBoundarySafe);
							mState					= (end < 0) ? State.Invalid : State.FindStartOfData;
						}
						break;

						case State.FindStartOfData:
						{
							start					= ss.Position;
							end						= ss.FindStr(Multipart.sCRLF);

							// A negative result also lands here. The position is rewound so the
							// partial line waits for more data.
							if (end < start)
							{
								processbuffers = false;
								ss.Position				= start;
							}
							else
							{
								mState					= State.ReadAttribute;
							}
						}
						break;

						case State.ReadAttribute:
						{
							start					= ss.Position;
							end						= ss.FindStr(Multipart.sCRLF);
						
							// An empty line ends the part's headers.
							if (end == start)
							{
								mState					= State.ReadData;
							}
							else if (end > start)
							{
								byte[] buf			= new byte[end - start];

								ss.Position	= start;
								ss.Read(buf,0,buf.Length);
								ss.Position += Multipart.sCRLF.Length;

								CurrentField.AddAttribute(buf,mCodePage);
							}
							else
							{
								processbuffers = false;
								ss.Position				= start;
							}
						}
						break;

						case State.ReadData:
						{
							start					= ss.Position;
							end						= ss.FindStr(mBoundarySafe);

							if (end >= start)
							{
								ss.Position			= start;
								// The CRLF before the delimiter belongs to the delimiter, not the
								// data. With start 100 and the key at 150, 48 bytes go to the
								// field.
								end					-= start + Multipart.sCRLF.Length;

								if (end > 0)
								{
									CurrentField.AddData(ss,end);
								}
								
								CurrentField.Finish();

								// Skips the key plus the two bytes after it. Clearing mCurrentItem
								// makes CurrentField start a new Field for the next part.
								ss.Position			+= mBoundarySafe.Length + 2;
								mCurrentItem		= null;
								mState				= State.FindStartOfData;
							}
							else
							{
								processbuffers = false;
								ss.Position = start;
							
								// Example: with 1000 bytes from start and a 30-byte key, 968 bytes
								// go to the field and 32 stay buffered.
								len					= ss.Length - start - mBoundarySafe.Length - 2;
								if (len > 0)
								{
									/*
										we are only interested in data without any risk of having part of our
										boundary at the end. when we get to the end we will process it
									*/
									CurrentField.AddData(ss,len);
								}
							}
						}
						break;
					}
				}
				// Everything before the final position is dropped, and the rest waits for the next
				// call.
				TidyBuffers((int)ss.Position);
			}

			public void Clear()
			{
				ClearData();
				ClearFiles();
			}

			public void ClearData()
			{
				for (int i=0;i<mFields.Count;i++)
				{
					((Field)mFields[i]).ClearData();
				}
			}

			public void ClearFiles()
			{
				for (int i=0;i<mFields.Count;i++)
				{
					((Field)mFields[i]).ClearFiles();
				}
			}

			/// <summary>
			/// Disposes any temp files still held when the form is collected.
			/// </summary>
			~Form() 
			{
				ClearData();
				ClearFiles();
			}

			/// <summary>
			/// Closes the part still open, for a body whose final delimiter has not been parsed.
			/// </summary>
			private void Finish()
			{
				if (mCurrentItem != null)
				{
					mCurrentItem.Finish();
					mCurrentItem = null;
				}
			}

			public byte[] GetData(int inExpectedSize)
			{
				// Dumped files are written back only as paths, so reserving the expected size
				// would be wasted.
				if (mDumpFiles && !mReserialize) inExpectedSize = 0;

				Finish();

				MemoryStream ms					= new MemoryStream(inExpectedSize);

				Serialize(ms);

				ms.Close();

				// ToArray returns only the written data, however much capacity was reserved.
				return ms.ToArray();
			}

			public bool IsMultipart
			{
				// True from FindFirstBoundary on, unless the parser has fallen to Invalid.
				get {return (mState != State.Invalid && mState != State.GetBoundary);}
			}

			/// <summary>
			/// Returns true only when inBuffer from inStart cannot hold a delimiter or the start of
			/// one, judged by runs of dashes and by a trailing CRLF, '\r' or dash.
			/// </summary>
			private bool IsAllData(byte[] inBoundary,byte[] inBuffer,int inStart)
			{
				int bbylen				= inBoundary.Length;
				int dashbytes			= 0;

				while (dashbytes < bbylen && inBoundary[dashbytes] == (byte)'-')
				{
					dashbytes++;
				}

				// Only boundaries with at least five leading dashes take the fast path; the scan
				// below steps by one less than that dash count, so it lands in every run of boundary
				// dashes, even one that ends in the next-to-last byte, past the loop's last step.
				if (dashbytes < 5) return false;

				//inbuffer is at least 2 bytes shorter because our boundary may start one byte before and end one byte after
				int buflen				= inBuffer.Length;

				// Buffers under 10 bytes always take the normal search.
				if (buflen < 10) return false;

				// The scan stops two bytes short of the end because each probe reads up to x+2.
				// The last two bytes are checked after the loop.
				int endlessbuflen		= buflen - 2;
				int x					= inStart + 2;

				while (x < endlessbuflen)
				{
					if (inBuffer[x]==(byte)'-')
					{
						// Three dashes in a row around any probed dash count as a possible
						// delimiter. With dashbytes 6 the probes fall at 2, 7, 12 and so on.
						if (inBuffer[x+1]==(byte)'-' && inBuffer[x+2]==(byte)'-') return false;
						if (inBuffer[x-1]==(byte)'-' && inBuffer[x-2]==(byte)'-') return false;

						x+=dashbytes - 1;
					}
					else
					{
						x+=dashbytes - 1;
					}
				}

				// A trailing "--", "\n-", "\r\n" or "\r" could be the start of a delimiter that
				// continues in the next chunk.
				if (inBuffer[buflen-1]==(byte)'-')
				{
					if (inBuffer[buflen-2]==(byte)'-') return false;
					if (inBuffer[buflen-2]==(byte)'\n') return false;
				}
				else if (inBuffer[buflen-1]==(byte)'\n')
				{
					if (inBuffer[buflen-2]==(byte)'\r') return false;
				}
				else if (inBuffer[buflen-1]==(byte)'\r') return false;

				return true;
			}

			public void Serialize(Stream inStream)
			{
				// Each field is preceded by the full delimiter and a CRLF. The body ends with the
				// delimiter followed by "--".
				if (IsMultipart)
				{
					for (int i=0;i<mFields.Count;i++)
					{
						inStream.Write(mBoundaryFull,0,mBoundaryFull.Length);
						inStream.Write(Multipart.sCRLF,0,Multipart.sCRLF.Length);

						((Field)mFields[i]).Serialize(inStream);
					}
			
					inStream.Write(mBoundaryFull,0,mBoundaryFull.Length);
					inStream.Write(Multipart.sDashDash,0,Multipart.sDashDash.Length);
					inStream.Write(Multipart.sCRLF,0,Multipart.sCRLF.Length);
				}
				else if (mBuffer != null)
				{
					// The body was never parsed, so the buffered bytes are written back unchanged.
					inStream.Write(mBuffer,0,mBuffer.Length);
				}
			}

			public string ContentType
			{
				// Built from the full delimiter, so a body delimiter "--XyZ" gives boundary=XyZ.
				get {return Boundary.GetContentType(mBoundaryFull);}
			}

			public int Count
			{
				get {return mFields.Count;}
			}

			public static string KeyName
			{
				get {return "WebSupergoo.Multipart.Form";}
			}

			/// <summary>
			/// Creates a Field on first use after each part ends and appends it to mFields, so
			/// parts keep their order.
			/// </summary>
			private Field CurrentField
			{
				get
				{
					if (mCurrentItem == null)
					{
						mCurrentItem		= new Field(mDumpFiles,mReserialize);
						mFields.Add(mCurrentItem);
					}

					return mCurrentItem;
				}
			}

			public byte[] CurrentFile
			{
				get
				{
					// Null when the last part has no filename, and an empty array when there are
					// no fields.
					return (Count > 0) ? this[this.Count - 1].FileName : new byte[0];
				}
			}

			public Field this[int inIndex]
			{
				get {return (Field)mFields[inIndex];}
			}

			/// <summary>
			/// When every byte is used, mBuffer becomes null, and the next chunk is then adopted
			/// without copying.
			/// </summary>
			private void TidyBuffers(int inBytesUsed)
			{
				byte[] buf = null;
				int len					= mBuffer.Length - inBytesUsed;

				if (len > 0)
				{
					buf					= new byte[len];
					Array.Copy(mBuffer,inBytesUsed,buf,0,len);
				}

				mBuffer = buf;
			}

		}
	}
}
