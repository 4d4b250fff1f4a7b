/*
 * Receives an upload request body while reporting progress. DoUpload reads the body from the
 * host's HttpWorkerRequest chunk by chunk into a DataStore. It updates the StateInfo note and byte
 * counts and calls the module's DoUpdateProgress at each step. When a dump path is given, the
 * received body is dropped and the DataStore is refilled from that file, with the request content
 * type rewritten. The assembled body is then written back into the worker request, or into the
 * request's input stream, by setting private fields through reflection. DataStore.FinishUp runs
 * last. The configuration and reflection helpers log their failures instead of throwing.
 */
namespace WebSupergoo.ABCUpload6
{
    using System;
    using System.Reflection;
    using System.Web;
    using System.Web.Caching;
    using System.Web.Configuration;
    using System.Configuration;
    using System.Web.Hosting;
    using System.Web.Security;
    using System.IO;

    internal class ProgressUtils
    {
        public static StateInfo CreateState(string inID)
        {
            int id = 0;
            try
            {
                // An ID that is missing or not numeric falls back to a freshly allocated shared ID.
                id = Int32.Parse(inID);
            }
            catch
            {
                id = SharedState.GetNewID();
            }
            // The parsed or newly allocated ID is passed on to SharedState.Create.
            return SharedState.Create(id);
        }

        /// <summary>
        /// Each stage sets inState.Note and pushes an update before its work starts. An oversized
        /// or stopped upload ends early with its own note and writes no body back.
        /// </summary>
        public static void DoUpload(ProgressModule inModule, HttpApplication inApp, StateInfo inState, Settings inSet, string inDumpPath)
        {
            int chunkSize = inSet.Advanced.ChunkSize;
            HttpWorkerRequest workerRequest = GetWorkerRequest(inApp);
            DataStore data = new DataStore();
            int contentLength = inApp.Request.ContentLength;
            int codePage = inApp.Request.ContentEncoding.CodePage;

            inState.Note = inSet.Notes.GettingSize;
            inModule.DoUpdateProgress(inState.ID);

            // length keeps the full Content-Length as the progress total, while contentLength
            // counts down the bytes still to be read.
            int length = contentLength;

            inState.SetState(0, length);
            inModule.DoUpdateProgress(inState.ID);

            inState.Note = inSet.Notes.CheckingSize;
            inModule.DoUpdateProgress(inState.ID);

            int maxRequestLength = GetMaxRequestLength(inApp);

            // The limit is checked against the declared Content-Length before any of the body is
            // read.
            if (length > maxRequestLength)
            {
                inState.Note = inSet.Notes.UploadTooLarge;
                inModule.DoUpdateProgress(inState.ID);
                return;
            }

            data.Init(inSet, codePage);

            inState.Note = inSet.Notes.Preloading;
            inModule.DoUpdateProgress(inState.ID);

            // An empty body skips the preload.
            if (contentLength > 0)
            {
                byte[] preloadedEntityBody = workerRequest.GetPreloadedEntityBody();
                if (preloadedEntityBody != null)
                {
                    // A configured chunk size of 10 or less is replaced by the size of the
                    // preloaded block, so a 49152-byte preload makes each later read 49152 bytes.
                    if (chunkSize <= 10)
                    {
                        chunkSize = preloadedEntityBody.Length;
                    }
                    contentLength -= preloadedEntityBody.Length;
                    // FileName takes whatever DataStore.Add returns after each block.
                    inState.FileName = data.Add(preloadedEntityBody);
                    inState.SetState(preloadedEntityBody.Length, length);
                    inModule.DoUpdateProgress(inState.ID);
                }
            }

            inState.Note = inSet.Notes.Transferring;
            inModule.DoUpdateProgress(inState.ID);

            while (contentLength > 0)
            {
                byte[] buffer;
                // The last read is cut to what remains: with 1000 bytes left and 4096-byte chunks,
                // it reads 1000. chunkSize stays reduced afterwards, and the remainder only
                // shrinks.
                if (chunkSize > contentLength)
                {
                    chunkSize = contentLength;
                }
                buffer = new byte[chunkSize];
                int read = workerRequest.ReadEntityBody(buffer, chunkSize);
                // Zero or fewer bytes means the body ended before Content-Length was reached. The
                // collected data is cleared and nothing is written back.
                if (read <= 0)
                {
                    inState.Note = inSet.Notes.UploadStopped;
                    inModule.DoUpdateProgress(inState.ID);
                    data.Clear();
                    return;
                }
                contentLength -= read;
                // A short read is trimmed, so DataStore receives only the bytes actually read.
                if (read < chunkSize)
                {
                    Array.Resize(ref buffer, read);
                }
                // Progress is the bytes received so far: with a length of 1000 and 400 left, the
                // state is 600 of 1000.
                inState.SetState(length - contentLength, length);
                inState.FileName = data.Add(buffer);
                inModule.DoUpdateProgress(inState.ID);
            }

            // With a dump path, the body just received is discarded and replaced by the file's
            // contents. The content type is then set to the string GetBoundary returns for that
            // data.
            if (inDumpPath != null)
            {
                data.Clear();
                string boundary = ReadUploadData(inDumpPath, data, chunkSize);
                SetContentType(inApp.Request, boundary);
            }

            // GetUploadData is given the original Content-Length, and its result is installed in
            // the worker request before FinishUp runs.
            byte[] body = data.GetUploadData(length);

            SetUploadData(workerRequest, body);

            data.FinishUp(inApp, inSet);

            inState.Note = inSet.Notes.Finishing;
            inModule.DoUpdateProgress(inState.ID);
        }

        /// <summary>
        /// Reads httpRuntime maxRequestLength from the root web configuration. The value is in
        /// kilobytes, so 4096 gives 4194304 bytes. If the section can't be read, the default
        /// 0x800000 bytes (8192 KB) is kept.
        /// </summary>
        private static int GetMaxRequestLength(HttpApplication inApp)
        {
            int maxRequestLength = 0x800000;
            try
            {
                Configuration cfg = WebConfigurationManager.OpenWebConfiguration("~");
                HttpRuntimeSection section = (HttpRuntimeSection)cfg.GetSection("system.web/httpRuntime");
                maxRequestLength = section.MaxRequestLength * 0x400;
            }
            catch (Exception ex)
            {
                Log.UniqueError("Unable to get maximum request length.", ex.Message);
            }
            return maxRequestLength;
        }

        private static HttpWorkerRequest GetWorkerRequest(HttpApplication inApp)
        {
            HttpWorkerRequest value = null;
            try
            {
                // The worker request is not public on HttpContext; both ASP.NET and Mono hand it
                // out through IServiceProvider. On failure this returns null.
                value = (HttpWorkerRequest)((IServiceProvider)inApp.Context).GetService(typeof(HttpWorkerRequest));
            }
            catch (Exception ex)
            {
                Log.UniqueError("Unable to get worker thread.", ex.Message);

            }
            return value;
        }

        /// <summary>
        /// Copies the file into inData in chunks of inChunkSize bytes, the last cut to the
        /// remainder: a 10000-byte file with 4096-byte chunks adds 4096, 4096 and 1808.
        /// </summary>
        public static string ReadUploadData(string inFilePath, DataStore inData, int inChunkSize)
        {
            // The dump file is taken from the temporary folder, and a path that leads out of it is
            // refused.
            string folder = Path.GetFullPath(TempFile.GetTempPath().Replace('\\', Path.DirectorySeparatorChar));
            inFilePath = Path.GetFullPath(Path.Combine(folder, inFilePath.Replace('\\', Path.DirectorySeparatorChar)));
            if (!inFilePath.StartsWith(folder, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("The dump path lies outside the temporary folder.");
            }
            FileStream stream = new FileStream(inFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            long left = stream.Length;
            while (left > 0L)
            {
                byte[] buffer;
                if (left < inChunkSize)
                {
                    buffer = new byte[left];
                }
                else
                {
                    buffer = new byte[inChunkSize];
                }
                stream.Read(buffer, 0, buffer.Length);
                inData.Add(buffer);
                left -= buffer.Length;
            }
            stream.Close();
            // The boundary is taken only after the whole file has been added.
            return inData.GetBoundary();
        }

        private static void SetContentType(HttpRequest inReq, string inValue)
        {
            // Non-public instance fields are included because the fields written below are
            // private.
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            Type type = inReq.GetType();
            try
            {
                // This writes the private field behind Request.ContentType, ASP.NET's or Mono's. If
                // neither is there, the error is only logged.
                (type.GetField("_contentType", flags) ?? type.GetField("content_type", flags)).SetValue(inReq, inValue);
            }
            catch (Exception ex)
            {
                Log.UniqueError("Unable to set content type.", ex.Message);
            }
        }

        /// <summary>
        /// Returns inData unchanged, and DoUpload does not use the return value.
        /// </summary>
        private static byte[] SetUploadData(HttpWorkerRequest inWR, byte[] inData)
        {
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            Type type = inWR.GetType();
            int length = inData.Length;

            // The loop walks up the type hierarchy to whichever of the two known worker-request
            // classes is present. Each one keeps its body in differently named private fields; with
            // neither, the body goes to the request itself where the host allows it.
            while ((type != null) && (type.FullName != "System.Web.Hosting.ISAPIWorkerRequest") && (type.FullName != "Microsoft.VisualStudio.WebHost.Request"))
            {
                type = type.BaseType;
            }

            // type is null only when neither known class appears anywhere in the hierarchy.
            if (type == null)
            {
                try
                {
                    // Mono's request reads its body from its own input stream, which is given the
                    // new buffer; on any other host this fails and is logged.
                    typeof(HttpRequest).GetField("input_stream", flags).SetValue(HttpContext.Current.Request, new MemoryStream(inData, 0, length, false, true));
                }
                catch (Exception ex)
                {
                    Log.UniqueError("Unable to set upload data.", ex.Message);
                }
            }

            // For ISAPIWorkerRequest, both length fields get the new body's size, the preloaded
            // buffer gets the body and the preloaded-read flag becomes true. A missing field makes
            // GetField return null, and the resulting exception is caught and logged.
            if ((type != null) && (type.FullName == "System.Web.Hosting.ISAPIWorkerRequest"))
            {
                try
                {
                    type.GetField("_contentAvailLength", flags).SetValue(inWR, length);
                    type.GetField("_contentTotalLength", flags).SetValue(inWR, length);
                    type.GetField("_preloadedContent", flags).SetValue(inWR, inData);
                    type.GetField("_preloadedContentRead", flags).SetValue(inWR, true);
                }
                catch (Exception ex)
                {
                    Log.UniqueError("Unable to set upload data properties.", ex.Message);
                }
            }
            // For Microsoft.VisualStudio.WebHost.Request, the content length and preloaded length
            // both get the body's size, and the preloaded buffer gets the body itself.
            if ((type != null) && (type.FullName == "Microsoft.VisualStudio.WebHost.Request"))
            {
                try
                {
                    type.GetField("_contentLength", flags).SetValue(inWR, length);
                    type.GetField("_preloadedContent", flags).SetValue(inWR, inData);
                    type.GetField("_preloadedContentLength", flags).SetValue(inWR, length);
                }
                catch (Exception ex)
                {
                    Log.UniqueError("Unable to set debug upload data properties.", ex.Message);
                }
            }
            return inData;
        }
    }
}
