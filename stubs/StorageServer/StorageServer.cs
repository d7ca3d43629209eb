// Stand-in for the storage web service that StorageClient talks to, which can't be had here:
// an HttpListener on 127.0.0.1 with one access key, keeping objects and multipart uploads in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OWSSDK;
using OWSSDK.Data;
using PrilaNo.Data;
using SkiaSharp;

namespace PrilaNo.Stubs
{
    public class StorageServer : IDisposable
    {
        private class StoredObject
        {
            public byte[] Data;
            public string Key;
        }

        private class Part
        {
            public int Number;
            public byte[] Data;
            public string Hash;
        }

        private class Upload
        {
            public string Path;
            public string ObjectName;
            public string UploadId;
            public string Digest;
            public DateTime Initiated;
            public ConcurrentDictionary<string, Part> Parts = new ConcurrentDictionary<string, Part>();
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _accessKey;
        private readonly string _secretKey;
        private readonly ConcurrentDictionary<string, StoredObject> _objects = new ConcurrentDictionary<string, StoredObject>();
        private readonly ConcurrentDictionary<string, Upload> _uploads = new ConcurrentDictionary<string, Upload>();

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: StorageServer <port> <accessKey> <secretKey>");
                Environment.Exit(2);
            }
            using (new StorageServer(int.Parse(args[0]), args[1], args[2]))
            {
                Console.WriteLine("storage stand-in listening on http://127.0.0.1:{0}/", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public StorageServer(int port, string accessKey, string secretKey)
        {
            _accessKey = accessKey;
            _secretKey = secretKey;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string[] segments = request.Url.AbsolutePath.TrimStart('/').Split('/', 3);
                if (segments.Length < 3)
                {
                    // The endpoint's root: ServiceClient.Check.
                    response.Close();
                    return;
                }
                string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                string objectName = Uri.UnescapeDataString(segments[2]);
                var query = request.Url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Split('=', 2))
                    .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty);

                StoredObject stored;
                bool keyed = request.HttpMethod == "GET" && query.ContainsKey("key") && _objects.TryGetValue(path, out stored) && stored.Key == query["key"];
                if (!keyed && !IsSigned(request))
                    throw Fail(HttpStatusCode.Forbidden, "SignatureDoesNotMatch", "The request signature does not match");

                switch (request.HttpMethod)
                {
                    case "GET":
                        if (objectName == "login")
                            WriteXml(response, new LoginResponse { AccessKey = _accessKey });
                        else if (query.ContainsKey("uploads"))
                            WriteXml(response, new ListMultipartUploadResponse { Items = _uploads.Values.Where(upload => upload.Path == path).Select(ToItem).ToArray() });
                        else if (query.ContainsKey("uploadid"))
                            WriteXml(response, new ListPartResponse { Items = GetUpload(path, query).Parts.OrderBy(part => part.Value.Number).Select(ToItem).ToArray() });
                        else
                            SendObject(request, response, path, query);
                        break;
                    case "POST":
                        byte[] body = ReadBody(request);
                        if (query.ContainsKey("uploads"))
                            WriteXml(response, Initialize(request, path, objectName));
                        else if (query.ContainsKey("uploadid") && query.ContainsKey("partnumber"))
                            WriteXml(response, AddPart(request, GetUpload(path, query), int.Parse(query["partnumber"]), body));
                        else if (query.ContainsKey("uploadid"))
                            WriteXml(response, Complete(GetUpload(path, query), body));
                        else
                            WriteXml(response, Put(request, path, objectName, query, body));
                        break;
                    case "DELETE":
                        if (query.ContainsKey("uploadid"))
                            _uploads.TryRemove(GetUpload(path, query).UploadId, out _);
                        else if (!_objects.TryRemove(path, out _))
                            throw Fail(HttpStatusCode.NotFound, "NoSuchKey", "The object does not exist");
                        response.Close();
                        break;
                    default:
                        throw Fail(HttpStatusCode.MethodNotAllowed, "MethodNotAllowed", "The method is not allowed");
                }
            }
            catch (ServiceException ex)
            {
                WriteXml(response, ex.Error, ex.StatusCode);
            }
            catch (Exception ex)
            {
                WriteXml(response, new Error { Code = "InternalError", Message = ex.Message }, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// The Authorization header names this server's access key and the signature its secret makes.
        /// </summary>
        private bool IsSigned(HttpListenerRequest request)
        {
            string[] authorization = (request.Headers["Authorization"] ?? string.Empty).Split(' ', 2);
            string[] credentials = authorization.Last().Split(':', 2);
            return credentials.Length == 2 && credentials[0] == _accessKey && credentials[1] == ServiceClient.Sign(_secretKey,
                request.HttpMethod, request.Headers["Content-MD5"], request.ContentType, request.Headers[ServiceClient.DateHeader], request.RawUrl);
        }

        private static ServiceException Fail(HttpStatusCode status, string code, string message)
        {
            return new ServiceException(status, new Error { Code = code, Message = message });
        }

        /// <summary>
        /// A 32-character digest is MD5, any other SHA-1, in lower-case hexadecimal.
        /// </summary>
        private static string Digest(string like, byte[] data)
        {
            return Convert.ToHexStringLower(like != null && like.Length == 32 ? MD5.HashData(data) : SHA1.HashData(data));
        }

        /// <summary>
        /// A given digest must be the data's: 400 BadDigest otherwise.
        /// </summary>
        private static void CheckDigest(string expected, byte[] data)
        {
            if (!string.IsNullOrEmpty(expected) && !string.Equals(Digest(expected, data), expected, StringComparison.OrdinalIgnoreCase))
                throw Fail(HttpStatusCode.BadRequest, "BadDigest", "The data does not match its digest");
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            return buffer.ToArray();
        }

        private static void WriteXml<T>(HttpListenerResponse response, T value, HttpStatusCode status = HttpStatusCode.OK)
        {
            var buffer = new MemoryStream();
            new XmlSerializer(typeof(T)).Serialize(buffer, value);
            response.StatusCode = (int)status;
            response.ContentType = "application/xml";
            WriteBody(response, buffer.ToArray(), 0, (int)buffer.Length);
        }

        private static void WriteBody(HttpListenerResponse response, byte[] data, int offset, int count)
        {
            response.ContentLength64 = count;
            response.OutputStream.Write(data, offset, count);
            response.Close();
        }

        #region Objects

        private UploadResponse Put(HttpListenerRequest request, string path, string objectName, Dictionary<string, string> query, byte[] body)
        {
            CheckDigest(request.Headers["Content-MD5"], body);
            var processing = new ImageProcessingRequest(query.GetValueOrDefault("q"), query.GetValueOrDefault("w"), query.GetValueOrDefault("h"));
            if (processing.JpegQualityRequest)
            {
                using (var bitmap = SKBitmap.Decode(body))
                {
                    if (bitmap != null)
                    {
                        using (var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, processing.JpegQuality))
                            body = jpeg.ToArray();
                    }
                }
            }
            var stored = new StoredObject { Data = body, Key = Guid.NewGuid().ToString("N") };
            _objects[path] = stored;
            return new UploadResponse { ObjectName = objectName, Key = stored.Key, Hash = Digest(request.Headers["Content-MD5"], body) };
        }

        /// <summary>
        /// The whole object, or with Range the inclusive bytes asked for; the digests travel as headers.
        /// </summary>
        private void SendObject(HttpListenerRequest request, HttpListenerResponse response, string path, Dictionary<string, string> query)
        {
            StoredObject stored;
            if (!_objects.TryGetValue(path, out stored))
                throw Fail(HttpStatusCode.NotFound, "NoSuchKey", "The object does not exist");
            if (query.ContainsKey("key") && query["key"] != stored.Key)
                throw Fail(HttpStatusCode.Forbidden, "InvalidKey", "The key does not match the object");

            int start = 0, end = stored.Data.Length - 1;
            string range = request.Headers["Range"];
            if (range != null)
            {
                string[] bounds = range.Substring("bytes=".Length).Split('-');
                start = int.Parse(bounds[0]);
                if (start >= stored.Data.Length)
                    throw Fail(HttpStatusCode.RequestedRangeNotSatisfiable, "InvalidRange", "The range starts past the end of the object");
                if (bounds[1].Length > 0)
                    end = Math.Min(end, int.Parse(bounds[1]));
                response.StatusCode = (int)HttpStatusCode.PartialContent;
                response.Headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", start, end, stored.Data.Length);
            }
            response.Headers["Content-MD5"] = Convert.ToHexStringLower(MD5.HashData(stored.Data));
            response.Headers["X-Cytator-Content-Hash"] = Convert.ToHexStringLower(SHA1.HashData(stored.Data));
            WriteBody(response, stored.Data, start, end - start + 1);
        }

        #endregion

        #region Multipart

        private Upload GetUpload(string path, Dictionary<string, string> query)
        {
            Upload upload;
            if (!_uploads.TryGetValue(query["uploadid"], out upload) || upload.Path != path)
                throw Fail(HttpStatusCode.NotFound, "NoSuchUpload", "The upload does not exist");
            return upload;
        }

        private InitializeMultipartUploadResponse Initialize(HttpListenerRequest request, string path, string objectName)
        {
            string uploadId = Guid.NewGuid().ToString("N");
            _uploads[uploadId] = new Upload { Path = path, ObjectName = objectName, UploadId = uploadId, Digest = request.Headers["Content-MD5"], Initiated = DateTime.UtcNow };
            return new InitializeMultipartUploadResponse { ObjectName = objectName, UploadId = uploadId };
        }

        private static UploadPartResponse AddPart(HttpListenerRequest request, Upload upload, int partNumber, byte[] body)
        {
            CheckDigest(request.Headers["Content-MD5"], body);
            var part = new Part { Number = partNumber, Data = body, Hash = Digest(request.Headers["Content-MD5"], body) };
            string partId = Guid.NewGuid().ToString("N");
            upload.Parts[partId] = part;
            return new UploadPartResponse { Key = partId, Hash = part.Hash };
        }

        /// <summary>
        /// Joins the named parts in PartNumber order into the object, checked against the start's digest.
        /// </summary>
        private UploadResponse Complete(Upload upload, byte[] body)
        {
            var parts = (CompleteMultipartUploadRequest)new XmlSerializer(typeof(CompleteMultipartUploadRequest)).Deserialize(new MemoryStream(body));
            var data = new MemoryStream();
            foreach (var item in (parts.Items ?? new CompleteMultipartUploadItem[0]).OrderBy(item => long.Parse(item.PartNumber)))
            {
                Part part;
                if (!upload.Parts.TryGetValue(item.PartId ?? string.Empty, out part))
                    throw Fail(HttpStatusCode.BadRequest, "InvalidPart", "The upload has no part " + item.PartId);
                data.Write(part.Data, 0, part.Data.Length);
            }
            byte[] joined = data.ToArray();
            CheckDigest(upload.Digest, joined);

            var stored = new StoredObject { Data = joined, Key = Guid.NewGuid().ToString("N") };
            _objects[upload.Path] = stored;
            _uploads.TryRemove(upload.UploadId, out _);
            return new UploadResponse { ObjectName = upload.ObjectName, Key = stored.Key, Hash = Digest(upload.Digest, joined) };
        }

        private static ListMultipartUploadItem ToItem(Upload upload)
        {
            return new ListMultipartUploadItem
            {
                ObjectName = upload.ObjectName,
                UploadId = upload.UploadId,
                Initiated = upload.Initiated,
                PartsUploaded = upload.Parts.Count,
                BytesUploaded = upload.Parts.Values.Sum(part => (long)part.Data.Length)
            };
        }

        private static ListPartItem ToItem(KeyValuePair<string, Part> part)
        {
            return new ListPartItem { PartId = part.Key, PartNumber = part.Value.Number.ToString(), BytesUploaded = part.Value.Data.Length, PartHash = part.Value.Hash };
        }

        #endregion
    }
}
