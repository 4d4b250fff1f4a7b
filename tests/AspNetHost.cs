using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace BackEnd.Tests
{
	/// <summary>
	/// A live ASP.NET application over a temp folder, with the module and TestHandler registered.
	/// Its members run inside the application's domain; Post sends one request and returns what
	/// the handler's function wrote.
	/// </summary>
	public class AspNetHost : MarshalByRefObject
	{
		private static AspNetHost sHost;
		internal static Func<HttpContext, string> sInside;

		public static AspNetHost Current
		{
			get
			{
				lock (typeof(AspNetHost))
				{
					if (sHost == null)
					{
						string dir = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
						string bin = Path.Combine(dir, "bin");
						Directory.CreateDirectory(bin);
						File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.config.test"), Path.Combine(dir, "web.config"));
						foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
						{
							File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
						}
						sHost = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", dir);
					}
					return sHost;
				}
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public string Post(string inQuery, string inContentType, byte[] inBody, int inChunk, Func<HttpContext, string> inInside, int inDeclaredLength = -1)
		{
			lock (typeof(AspNetHost))
			{
				sInside = inInside;
				StringWriter output = new StringWriter();
				PostRequest request = new PostRequest(inQuery, inContentType, inBody, inChunk, inDeclaredLength < 0 ? inBody.Length : inDeclaredLength, output);
				HttpRuntime.ProcessRequest(request);
				if (!request.Done.WaitOne(60000)) throw new TimeoutException("The request did not end.");
				return output.ToString();
			}
		}

		public string PhysicalPath
		{
			get {return HttpRuntime.AppDomainAppPath;}
		}
	}

	/// <summary>
	/// Runs the test's function inside the request; an exception is written as "!" and its message.
	/// </summary>
	public class TestHandler : IHttpHandler
	{
		public bool IsReusable
		{
			get {return false;}
		}

		public void ProcessRequest(HttpContext inContext)
		{
			string result;
			try
			{
				result = AspNetHost.sInside(inContext);
			}
			catch (Exception e)
			{
				result = "!" + e.Message;
			}
			inContext.Response.Write(result);
		}
	}

	/// <summary>
	/// A POST to test.axd whose body arrives as a preloaded first chunk, then in chunks through
	/// ReadEntityBody; a body shorter than its declared length stops short, as a client that stops
	/// sending does.
	/// </summary>
	internal class PostRequest : SimpleWorkerRequest
	{
		private byte[] mBody;
		private int mChunk;
		private string mContentType;
		private int mDeclaredLength;
		private int mRead;
		public ManualResetEvent Done = new ManualResetEvent(false);

		public PostRequest(string inQuery, string inContentType, byte[] inBody, int inChunk, int inDeclaredLength, TextWriter inOutput) : base("test.axd", inQuery, inOutput)
		{
			mBody = inBody;
			mChunk = inChunk;
			mContentType = inContentType;
			mDeclaredLength = inDeclaredLength;
			mRead = Math.Min(inChunk, inBody.Length);
		}

		public override string GetHttpVerbName()
		{
			return "POST";
		}

		public override string GetKnownRequestHeader(int inIndex)
		{
			if (inIndex == HeaderContentType) return mContentType;
			if (inIndex == HeaderContentLength) return mDeclaredLength.ToString();
			return base.GetKnownRequestHeader(inIndex);
		}

		public override byte[] GetPreloadedEntityBody()
		{
			byte[] first = new byte[Math.Min(mChunk, mBody.Length)];
			Array.Copy(mBody, first, first.Length);
			return first;
		}

		public override bool IsEntireEntityBodyIsPreloaded()
		{
			return mDeclaredLength <= mChunk;
		}

		public override int ReadEntityBody(byte[] inBuffer, int inSize)
		{
			int len = Math.Min(Math.Min(inSize, mChunk), mBody.Length - mRead);
			Array.Copy(mBody, mRead, inBuffer, 0, len);
			mRead += len;
			return len;
		}

		public override void EndOfRequest()
		{
			base.EndOfRequest();
			Done.Set();
		}
	}
}
