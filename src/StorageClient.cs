/*
 * Uploads, downloads, lists and deletes stored objects through one ServiceClient held in Service.
 * Each Async method only runs its synchronous twin on Task.Factory.StartNew, so any exception
 * surfaces when the task is awaited. Simple calls hand the method, object name and query string to
 * Service.Execute or ExecuteReceive. The streaming calls build the endpoint URI and canonicalized
 * headers themselves and run a retry loop. Each such loop marks the starting endpoint once, then
 * repeats the request while CatchResponseExceptionHandler leaves tryAgain true, rewinding the
 * streams between attempts. DownloadFile drives DownloadChunk in 10 MiB ranges into a resumable
 * temporary file, then checks the digest and moves the file into place.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using OWSSDK;
using Talberia.Utils;
using OWSSDK.Data;
using OWSSDK.Utils;
using PrilaNo.Data;
using HashFormat = Talberia.Utils.HashFormat;

#endregion

namespace PrilaNo
{
    /// <summary>
    /// Every operation goes through the same Service instance. The endpoint marking and switching
    /// done by one call's retry loop therefore acts on the endpoint collection that all other calls
    /// on this object use, including calls running concurrently through the Async methods.
    /// </summary>
    public class StorageClient
    {
        #region Serviços Públicos

        /// <summary>
        /// The setter is protected, so only this class or a subclass can replace the client that
        /// every operation uses.
        /// </summary>
        public ServiceClient Service { get; protected set; }

        /// <summary>
        /// All arguments go straight to ServiceClient; this overload gives it a single endpoint.
        /// </summary>
        public StorageClient(string applicationName, string applicationVersion, ServiceEndPoint endPoint, string service, string application, string accessKey, string secretKey)
        {
            Service = new ServiceClient(applicationName, applicationVersion, endPoint, service, application, accessKey, secretKey);
        }

        /// <summary>
        /// Same as the other constructor, but the client gets a collection of endpoints, which
        /// MoveNextEndPoint can step through during upload retries.
        /// </summary>
        public StorageClient(string applicationName, string applicationVersion, ServiceEndPointCollection endpointCollection, string service, string application, string accessKey, string secretKey)
        {
            Service = new ServiceClient(applicationName, applicationVersion, endpointCollection, service, application, accessKey, secretKey);
        }

        #endregion

        #region Multipart Upload

        #region InitializeMultipartUpload

        /// <summary>
        /// StartNew queues the synchronous call on the thread pool, and awaiting it returns its
        /// result or rethrows its exception.
        /// </summary>
        public async Task<InitializeMultipartUploadResponse> InitializeMultipartUploadAsync(string objectName, string contentMD5)
        {
            return await Task.Factory.StartNew(() => InitializeMultipartUpload(objectName, contentMD5));
        }

        /// <summary>
        /// Starts the multipart sequence: this call, then UploadPart for each part with the same
        /// uploadId, then CompleteMultipartUpload or AbortMultipartUpload. contentMD5 is passed
        /// through unchecked and may be null or empty.
        /// </summary>
        public InitializeMultipartUploadResponse InitializeMultipartUpload(string objectName, string contentMD5)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            const string method = "POST";

            // The bare "uploads" query parameter is what distinguishes this POST from a plain
            // upload of the same object name.
            string raw = UriUtil.CreateRequestParameters("uploads");

            return Service.ExecuteReceive<InitializeMultipartUploadResponse>(method, objectName, raw, contentMD5);
        }
        #endregion

        #region Partes do Multipart Upload

        /// <summary>
        /// transferred and total are only progress figures passed on to UploadPart, where they are
        /// named notifyTransferred and notifyTransferProgressTotal.
        /// </summary>
        public async Task<UploadFileResponse> UploadPartAsync(string objectName, Stream streamFrom, int partNumber, string uploadId, long transferred, long total, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => UploadPart(objectName, streamFrom, partNumber, uploadId, transferred, total, transferBytesPerSecond, transferProgress));
        }

        /// <summary>
        /// Sends one part of a multipart upload as a raw octet-stream POST and returns the part key
        /// and hash reported by the server. notifyTransferred and notifyTransferProgressTotal let
        /// progress events for this part be reported as a share of the whole file. The caller keeps
        /// that running offset itself.
        /// </summary>
        public UploadFileResponse UploadPart(string objectName, Stream streamFrom, int partNumber, string uploadId, long notifyTransferred, long notifyTransferProgressTotal, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            #region Validações

            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");
            
            if (streamFrom == null)
                throw new ArgumentNullException("stream");
            
            if (partNumber <= 0)
                throw new ArgumentException("O partNumber deve ser maior que zero");
            
            // Reading Length and Position needs a stream that supports them. For example, Length
            // 100 and Position 100 leaves no unread bytes and is rejected by the next check.
            if (streamFrom.Length <= 0)
                throw (new ArgumentException("O arquivo informado não possui conteúdo"));

            if (streamFrom.Length - streamFrom.Position <= 0)
                throw (new ArgumentException("O conteúdo da stream informada já foi lido anteriormente"));
            
            if (String.IsNullOrEmpty(uploadId))
                throw new ArgumentNullException("uploadId");

            #endregion

            UploadFileResponse responseUploadFile = new UploadFileResponse();
            // The returned Transferred only echoes the offset passed in; this method does not add
            // the part's size to it.
            responseUploadFile.Transferred = notifyTransferred;

            const string method = "POST";

            // The part is tied to its upload through the uploadid and partnumber query parameters,
            // so the same uploadId must be used for every part.
            var raw = UriUtil.CreateRequestParameters(UriUtil.Format("uploadid={0}", uploadId),
                                                      UriUtil.Format("partnumber={0}", partNumber));

            const string contentType = "application/octet-stream";

            // The digest starts empty and is computed on the first attempt only, then reused for
            // every retry.
            string contentMD5 = String.Empty;
            bool tryAgain;

            // The mark is set once before the loop, so endpoint moves made on later attempts are
            // counted from the endpoint in use when the call began.
            Service.ServiceEndPointCollection.MarkStartEndPoint();
            do
            {
                #region Valida EndPoint

                // Each attempt first checks the current endpoint and, if it fails, moves to the
                // next one. If no endpoint can be reached, MoveNextEndPoint's exception ends the
                // call. The tryAgain set here is provisional, because the attempt below replaces
                // it with false on success or with the handler's decision on failure.
                var result = Service.Check();
                tryAgain = !result.Success;
                if (tryAgain)
                {
                    result = Service.MoveNextEndPoint(result);
                    if (!result.Success)
                        throw result.Exception;
                }

                #endregion

                if (String.IsNullOrEmpty(contentMD5))
                {
                    // Hashing reads the stream, so it is rewound to offset 0 and not to the
                    // caller's original Position. The body written below therefore always starts
                    // at the beginning of the stream.
                    byte[] hashBytes = HashUtil.ComputeMD5Hash(streamFrom);
                    streamFrom.Seek(0, SeekOrigin.Begin);

                    contentMD5 = HashUtil.ConvertHashBytesToString(hashBytes, HashFormat.Hexadecimal);
                }

                // The URI is rebuilt on every attempt from the current endpoint, so a retry after
                // MoveNextEndPoint goes to the new endpoint.
                Uri uri = UriUtil.GetEndpointUri(Service.ServiceEndPointCollection.GetServiceEndPoint(), Service.Service, Service.Application, objectName, raw, Service.PreventCache);
                // The headers are signed with the full stream Length and the hex digest, so the
                // body sent must be exactly the whole stream from offset 0.
                SortedDictionary<string, string> canonicalizedHeaders = Service.GetCanonicalizedHeaders(method, uri, contentType, streamFrom.Length, contentMD5);

                try
                {
                    var request = Service.CreateWebRequest(method, uri, canonicalizedHeaders);

                    #region Get Stream From HttpWebRequest

                    using (Stream stream = request.GetRequestStream())
                    {
                        // Copies the body into the request, throttled by transferBytesPerSecond,
                        // and reports progress offset by the two notify values.
                        StreamUtil.WriteStreamToStream(streamFrom, stream, notifyTransferred, notifyTransferProgressTotal, transferBytesPerSecond, transferProgress);

                        stream.Close();
                    }

                    #endregion

                    #region Get Response From HttpWebRequest

                    using (var response = Service.GetHttpWebResponse(request))
                    {
                        // Only 200 counts as success. Any other status is turned into a
                        // ServiceException, which is caught just below and handed to the same
                        // retry handler as network errors.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var responseFromServer = Service.GetObjectByResponse<UploadPartResponse>(response);
                            // The part's identifier is taken from the response's Key; the caller
                            // needs these values later to complete the upload.
                            responseUploadFile.PartId = responseFromServer.Key;
                            responseUploadFile.Hash = responseFromServer.Hash;
                        }
                        else
                        {
                            var error = Service.GetObjectByResponse<Error>(response);
                            throw new ServiceException(response.StatusCode, error);
                        }
                    }

                    #endregion

                    // Reached only when the whole request and response succeeded, so the loop ends
                    // here.
                    tryAgain = false;
                }
                catch (Exception ex)
                {
                    // The handler receives tryAgain by reference, and its value afterwards decides
                    // whether the loop repeats. A retry needs the body from the start, so a stream
                    // that cannot seek stops the loop. If the loop stops without a throw, the
                    // response is returned as filled so far.
                    Service.CatchResponseExceptionHandler(ex, ref tryAgain);
                    if (tryAgain)
                    {
                        if (streamFrom.CanSeek)
                            streamFrom.Position = 0;
                        else
                            tryAgain = false;
                    }
                }

            } while (tryAgain);

            return responseUploadFile;
        }

        #endregion

        #region Finalizar Multipart Upload

        public async Task<UploadResponse> CompleteMultipartUploadAsync(string objectName, string uploadId, CompleteMultipartUploadRequest parts)
        {
            return await Task.Factory.StartNew(() => CompleteMultipartUpload(objectName, uploadId, parts));
        }

        /// <summary>
        /// Closes the multipart sequence. The parts list is sent as the request body of a POST that
        /// carries the uploadid query, and the server's UploadResponse is returned.
        /// </summary>
        public UploadResponse CompleteMultipartUpload(string objectName, string uploadId, CompleteMultipartUploadRequest parts)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            if (String.IsNullOrEmpty(uploadId))
                throw new ArgumentNullException("uploadId");

            if (parts == null)
                throw new ArgumentNullException("parts");

            const string method = "POST";

            string raw = UriUtil.CreateRequestParameters(UriUtil.Format("uploadid={0}", uploadId));

            return Service.Execute<CompleteMultipartUploadRequest, UploadResponse>(method, objectName, raw, parts);
        }

        #endregion

        #endregion

        #region UploadFile

        #region Upload Arquivo Completo De Forma Assíncrona

        /// <summary>
        /// Runs the stream overload of UploadFile with no image quality parameter.
        /// </summary>
        public async Task<UploadResponse> UploadFileAsync(string objectName, Stream streamFrom, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => UploadFile(objectName, streamFrom, transferBytesPerSecond, transferProgress));
        }

        #endregion

        #region Upload Arquivo Completo De Forma Assíncrona

        /// <summary>
        /// Runs the file-path overload on the thread pool.
        /// </summary>
        public async Task<UploadResponse> UploadFileAsync(string objectName, string arquivoFisico, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => UploadFile(objectName, arquivoFisico, transferBytesPerSecond, transferProgress));
        }

        #endregion

        #region Upload Arquivo Completo De Forma Síncrona (Arquivo Físico)

        /// <summary>
        /// Opens the file read-only with FileShare.Read, so other readers may open it during the
        /// upload. The stream is closed whether the upload returns or throws.
        /// </summary>
        public UploadResponse UploadFile(string objectName, string arquivoFisico, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            UploadResponse response = null;
            using (Stream streamFrom = new FileStream(arquivoFisico, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, false))
            {
                try
                {
                    response = this.UploadFile(objectName, streamFrom, transferBytesPerSecond, transferProgress);
                }
                finally
                {
                    streamFrom.Close();
                }
            }

            return response;
        }

        #endregion

        #region Upload Arquivo Completo De Forma Assíncrona Com Qualidade De Imagem

        /// <summary>
        /// Same as the file-path async overload, but imageQuality is added to the request.
        /// </summary>
        public async Task<UploadResponse> UploadFileAsync(string objectName, string arquivoFisico, long transferBytesPerSecond, int imageQuality, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => UploadFile(objectName, arquivoFisico, transferBytesPerSecond, imageQuality, transferProgress));
        }

        #endregion

        #region Upload Arquivo Completo De Forma Síncrona Com Qualidade De Imagem(Arquivo Físico)

        /// <summary>
        /// Opens the file as the other file-path overload does and hands it to the stream overload
        /// with imageQuality.
        /// </summary>
        public UploadResponse UploadFile(string objectName, string arquivoFisico, long transferBytesPerSecond, int imageQuality, Action<TransferProgressEventArgs> transferProgress)
        {
            UploadResponse response = null;
            using (Stream streamFrom = new FileStream(arquivoFisico, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, false))
            {
                try
                {
                    response = this.UploadFile(objectName, streamFrom, transferBytesPerSecond, imageQuality, transferProgress);
                }
                finally
                {
                    streamFrom.Close();
                }
            }

            return response;
        }

        #endregion

        #region Upload Arquivo Completo De Forma Síncrona

        /// <summary>
        /// An imageQuality of 0 means no q parameter is added to the request.
        /// </summary>
        public UploadResponse UploadFile(string objectName, Stream streamFrom, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return UploadFile(objectName, streamFrom, transferBytesPerSecond, 0, transferProgress);
        }

        #endregion

        #region Upload Arquivo Completo De Forma Assíncrona Com Qualidade De Imagem

        /// <summary>
        /// Runs the stream-and-quality overload on the thread pool.
        /// </summary>
        public async Task<UploadResponse> UploadFileAsync(string objectName, Stream streamFrom, long transferBytesPerSecond, int imageQuality, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => UploadFile(objectName, streamFrom, transferBytesPerSecond, imageQuality, transferProgress));
        }

        #endregion

        #region Upload Arquivo Completo De Forma Síncrona Com Qualidade De Imagem

        /// <summary>
        /// Uploads a whole stream in a single POST, retrying through the same endpoint check and
        /// exception handler as UploadPart. The digest sent depends on the authorization scheme.
        /// </summary>
        public UploadResponse UploadFile(string objectName, Stream streamFrom, long transferBytesPerSecond, int imageQuality, Action<TransferProgressEventArgs> transferProgress)
        {
            #region Validações

            if (string.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            if (streamFrom == null)
                throw new ArgumentNullException("streamFrom");

            // Length and Position must be readable on the stream, and at least one unread byte
            // must remain.
            if (streamFrom.Length <= 0)
                throw (new ArgumentException("O arquivo informado não possui conteúdo"));

            if (streamFrom.Length - streamFrom.Position <= 0)
                throw (new ArgumentException("O conteúdo da stream informada já foi lido anteriormente"));

            #endregion

            const string method = "POST";

            // Only a positive imageQuality adds a query parameter; for example, 80 yields "q=80".
            // Zero or a negative value gives an empty parameter set.
            string raw = imageQuality > 0 ? UriUtil.CreateRequestParameters(String.Format("q={0}", imageQuality))
                             : UriUtil.CreateRequestParameters(string.Empty);

            #region Declaração de variáveis

            // Stays null unless a 200 response is parsed, so a loop that ends without success and
            // without an exception returns null.
            UploadResponse response = null;

            const string contentType = "application/octet-stream";

            bool tryAgain;

            #endregion

            // As in UploadPart, the starting endpoint is marked once, before any attempt.
            Service.ServiceEndPointCollection.MarkStartEndPoint();

            // Despite its name, this holds either an MD5 or a SHA-1 hex string, depending on the
            // branch below.
            string contentMD5 = string.Empty;

            do
            {
                #region Valida EndPoint

                // Each attempt checks the current endpoint and moves to the next on failure. An
                // unreachable collection throws and ends the upload.
                var result = Service.Check();
                tryAgain = !result.Success;
                if (tryAgain)
                {
                    result = Service.MoveNextEndPoint(result);
                    if (!result.Success)
                        throw result.Exception;
                }

                #endregion

                if (String.IsNullOrEmpty(contentMD5))
                {
                    // The digest depends on the authorization scheme: MD5 for Talberia2 and SHA-1
                    // otherwise. The same value signs the headers and is sent as the content
                    // digest.
                    if (this.Service.AuthorizationService == AuthorizationServicesEnum.Talberia2)
                    {
                        contentMD5 = HashUtil.CalculateMD5(streamFrom);
                    }
                    else
                    {
                        contentMD5 = HashUtil.CalculateHash(SHA1.Create(), streamFrom);
                    }
                }

                // The URI is rebuilt every attempt so that a switched endpoint takes effect.
                Uri uri = UriUtil.GetEndpointUri(Service.ServiceEndPointCollection.GetServiceEndPoint(), Service.Service, Service.Application, objectName, raw, Service.PreventCache);
                // The signed length is the full stream Length, so the body must be sent from
                // offset 0.
                SortedDictionary<string, string> canonicalizedHeaders = Service.GetCanonicalizedHeaders(method, uri, contentType, streamFrom.Length, contentMD5);

                try
                {
                    var request = Service.CreateWebRequest(method, uri, canonicalizedHeaders);

                    #region Get Stream From HttpWebRequest

                    using (Stream stream = request.GetRequestStream())
                    {
                        // Progress is reported from 0 up to the stream Length, since the whole
                        // stream is sent in this one request.
                        StreamUtil.WriteStreamToStream(streamFrom, stream, 0, streamFrom.Length, transferBytesPerSecond, transferProgress);

                        stream.Close();
                    }

                    #endregion

                    #region Get Response From HttpWebRequest

                    using (var httpResponse = Service.GetHttpWebResponse(request))
                    {
                        // Only 200 is success. Other statuses become a ServiceException, which the
                        // catch below passes to the retry handler.
                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            response = Service.GetObjectByResponse<UploadResponse>(httpResponse);
                        }
                        else
                        {
                            var error = Service.GetObjectByResponse<Error>(httpResponse);
                            throw new ServiceException(httpResponse.StatusCode, error);
                        }
                    }

                    #endregion

                    tryAgain = false;
                }
                catch (Exception ex)
                {
                    // A retry must resend the whole body, so the stream is rewound to 0. A stream
                    // that cannot seek ends the loop with response still null.
                    Service.CatchResponseExceptionHandler(ex, ref tryAgain);
                    if (tryAgain)
                    {
                        if (streamFrom.CanSeek)
                            streamFrom.Position = 0;
                        else
                            tryAgain = false;
                    }
                }
            } while (tryAgain);

            return response;
        }

        #endregion

        #endregion

        #region Download

        #region DownloadChunk

        #region DownloadChunk Assíncrono

        public async Task<DownloadResponse> DownloadChunkAsync(string objectName, string objectKey, Stream streamTo, long startRange, long endRange, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => DownloadChunk(objectName, objectKey, streamTo, startRange, endRange, transferBytesPerSecond, transferProgress));
        }

        #endregion

        #region DownloadChunk Síncrono

        /// <summary>
        /// Fetches the byte range startRange to endRange, both inclusive, and appends it to
        /// streamTo at its current position. It returns the object's total length and any digests
        /// the server reports. If objectKey is non-empty, it is sent as the key query parameter.
        /// </summary>
        public DownloadResponse DownloadChunk(string objectName, string objectKey, Stream streamTo, long startRange, long endRange, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            if (streamTo == null)
                throw new ArgumentNullException("streamTo");

            var response = new DownloadResponse();

            const string method = "GET";
            string raw = String.Empty;

            if (!string.IsNullOrEmpty(objectKey))
            {
                raw = UriUtil.CreateRequestParameters(UriUtil.Format("key={0}", objectKey));
            }

            #region Declaração de variáveis

            bool tryAgain = false;

            #endregion

            Service.ServiceEndPointCollection.MarkStartEndPoint();
            // The start position is taken once, so every retry rewinds to the same point. A stream
            // that cannot seek is never rewound.
            long streamStart = streamTo.CanSeek ? streamTo.Position : 0;

            do
            {
                Uri uri = UriUtil.GetEndpointUri(Service.ServiceEndPointCollection.GetServiceEndPoint(), Service.Service, Service.Application, objectName, raw, Service.PreventCache);
                SortedDictionary<string, string> canonicalizedHeaders = Service.GetCanonicalizedHeaders(method, uri);
                // The Range header is added to the dictionary GetCanonicalizedHeaders returned,
                // before the request is built from it. For example, start 0 and end 10485759 asks
                // for the first 10 MiB.
                canonicalizedHeaders.Add("Range", string.Format("bytes={0}-{1}", startRange, endRange));

                try
                {
                    var request = Service.CreateWebRequest(method, uri, canonicalizedHeaders);

                    #region Get Response From HttpWebRequest

                    using (HttpWebResponse httpResponse = Service.GetHttpWebResponse(request))
                    {
                        // Both 200 and 206 Partial Content are accepted.
                        if (httpResponse.StatusCode == HttpStatusCode.OK || httpResponse.StatusCode == HttpStatusCode.PartialContent)
                        {
                            // Content-Range such as "bytes 0-1023/5000" splits on '-' and '/' into
                            // "bytes 0", "1023" and "5000", so index 2 is the total size, 5000. If
                            // the header is missing, the array is empty and indexing it throws; a
                            // "*" total makes long.Parse throw. Either exception goes to the retry
                            // handler.
                            var fileHeader = (httpResponse.Headers["Content-Range"] ?? String.Empty).Split(new char[] { '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
                            response.FileLength = long.Parse(fileHeader[2]);

                            response.ContentMD5 = httpResponse.Headers["Content-MD5"] ?? String.Empty;
                            // Either digest header is empty when absent. DownloadFile prefers the
                            // content hash over Content-MD5.
                            response.ContentHash = httpResponse.Headers["X-Cytator-Content-Hash"] ?? String.Empty;

                            // Progress is reported from startRange against the whole file length,
                            // so chunked downloads report overall progress.
                            StreamUtil.WriteStreamToStream(httpResponse.GetResponseStream(), streamTo, startRange, response.FileLength, transferBytesPerSecond, transferProgress);
                        }
                        else
                        {
                            var error = Service.GetObjectByResponse<Error>(httpResponse);
                            throw new ServiceException(httpResponse.StatusCode, error);
                        }
                    }

                    #endregion

                    tryAgain = false;
                }
                catch (Exception ex)
                {
                    // A retry resends the same range to whatever endpoint is current, so a seekable
                    // streamTo is rewound over the bytes partly written before the failure.
                    Service.CatchResponseExceptionHandler(ex, ref tryAgain);
                    if (tryAgain && streamTo.CanSeek)
                        streamTo.Position = streamStart;
                }

            } while (tryAgain);

            return response;
        }

        #endregion

        #endregion

        #region GetDownloadUrl

        /// <summary>
        /// Builds the URL for the object and key at the current endpoint. No request is sent and no
        /// headers are computed, so only the URI string is returned.
        /// </summary>
        public string GetDownloadUrl(string objectName, string key)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

            string raw = UriUtil.CreateRequestParameters(UriUtil.Format("key={0}", key));

            Uri uri = UriUtil.GetEndpointUri(Service.ServiceEndPointCollection.GetServiceEndPoint(), Service.Service, Service.Application, objectName, raw, Service.PreventCache);

            return uri.ToString();
        }

        #endregion

        #region DownloadInfo Assíncrono

        public async Task<DownloadResponse> DownloadInfoAsync(string objectName)
        {
            return await Task.Factory.StartNew(() => DownloadInfo(objectName));
        }

        #endregion

        #region DownloadInfo Síncrono

        /// <summary>
        /// Runs the shared download path with infoOnly set. It fills in length and digests without
        /// reading a body, so no stream is needed.
        /// </summary>
        public DownloadResponse DownloadInfo(string objectName)
        {
            return Download(objectName, null, 0, true, null);
        }

        #endregion

        #region Download Assíncrono

        public async Task<DownloadResponse> DownloadAsync(string objectName, Stream streamTo, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => Download(objectName, streamTo, transferBytesPerSecond, transferProgress));
        }

        #endregion

        #region Download Síncrono

        /// <summary>
        /// Downloads the whole object into streamTo.
        /// </summary>
        public DownloadResponse Download(string objectName, Stream streamTo, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return Download(objectName, streamTo, transferBytesPerSecond, false, transferProgress);
        }

        #endregion

        #region Download Síncrono/Assíncrono

        /// <summary>
        /// Performs one GET for the whole object and fills in length and digests. Unless infoOnly
        /// is set, it also copies the body into streamTo. infoOnly adds the "hashcheck" query
        /// parameter and allows streamTo to be null.
        /// </summary>
        protected DownloadResponse Download(string objectName, Stream streamTo, long transferBytesPerSecond, bool infoOnly, Action<TransferProgressEventArgs> transferProgress)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            if (!infoOnly && streamTo == null)
                throw new ArgumentNullException("stream");

            var response = new DownloadResponse();

            const string method = "GET";
            string raw = String.Empty;

            if (infoOnly)
            {
                raw = UriUtil.CreateRequestParameters("hashcheck");
            }

            #region Declaração de variáveis

            bool tryAgain = false;

            #endregion

            Service.ServiceEndPointCollection.MarkStartEndPoint();
            // The position is recorded once so that each retry can rewind to it. With a null or
            // non-seekable stream it is never used.
            long streamStart = streamTo != null && streamTo.CanSeek ? streamTo.Position : 0;

            do
            {
                Uri uri = UriUtil.GetEndpointUri(Service.ServiceEndPointCollection.GetServiceEndPoint(), Service.Service, Service.Application, objectName, raw, Service.PreventCache);
                SortedDictionary<string, string> canonicalizedHeaders = Service.GetCanonicalizedHeaders(method, uri);
                try
                {
                    var request = Service.CreateWebRequest(method, uri, canonicalizedHeaders);

                    #region Get Response From HttpWebRequest

                    using (HttpWebResponse httpResponse = Service.GetHttpWebResponse(request))
                    {
                        if (httpResponse.StatusCode == HttpStatusCode.OK || httpResponse.StatusCode == HttpStatusCode.PartialContent)
                        {
                            long fileLength;
                            // A missing or non-numeric Content-Length throws inside the try, so it
                            // reaches the retry handler like any other failure.
                            if (!long.TryParse(httpResponse.Headers["Content-Length"], out fileLength))
                                throw new ArgumentNullException("Content-Length não retornado");

                            response.FileLength = fileLength;
                            response.ContentMD5 = httpResponse.Headers["Content-MD5"] ?? String.Empty;
                            response.ContentHash = httpResponse.Headers["X-Cytator-Content-Hash"] ?? String.Empty;

                            if (!infoOnly)
                            {
                                // The whole body is copied in one pass. On a retry, a seekable
                                // streamTo is first rewound over the bytes already written.
                                StreamUtil.WriteStreamToStream(httpResponse.GetResponseStream(), streamTo, 0, fileLength, transferBytesPerSecond, transferProgress);
                            }
                        }
                        else
                        {
                            var error = Service.GetObjectByResponse<Error>(httpResponse);
                            throw new ServiceException(httpResponse.StatusCode, error);
                        }
                    }

                    #endregion

                    tryAgain = false;
                }
                catch (Exception ex)
                {
                    Service.CatchResponseExceptionHandler(ex, ref tryAgain);
                    if (tryAgain && streamTo != null && streamTo.CanSeek)
                        streamTo.Position = streamStart;
                }

            } while (tryAgain);

            return response;
        }

        #endregion

        #endregion

        #region Multipart Tools

        #region ListMultipartUpload

        #region ListMultipartUpload Assíncrono

        public async Task<ListMultipartUploadResponse> ListMultipartUploadAsync(string objectName)
        {
            return await Task.Factory.StartNew(() => ListMultipartUpload(objectName));
        }

        #endregion

        #region ListMultipartUpload Síncrono

        /// <summary>
        /// Lists multipart uploads for the object with a GET that carries the "uploads" query.
        /// </summary>
        public ListMultipartUploadResponse ListMultipartUpload(string objectName)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            const string method = "GET";

            string raw = UriUtil.CreateRequestParameters("uploads");

            return Service.ExecuteReceive<ListMultipartUploadResponse>(method, objectName, raw);
        }

        #endregion

        #endregion

        #region ListPart

        #region ListParts Assíncrono

        public async Task<ListPartResponse> ListPartsAsync(string objectName, string uploadId)
        {
            return await Task.Factory.StartNew(() => this.ListParts(objectName, uploadId));
        }

        #endregion

        #region ListParts Síncrono

        /// <summary>
        /// Lists the parts already stored for one upload, selected by the uploadid query.
        /// </summary>
        public ListPartResponse ListParts(string objectName, string uploadId)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            if (String.IsNullOrEmpty(uploadId))
                throw new ArgumentNullException("uploadId");

            const string method = "GET";

            string raw = UriUtil.CreateRequestParameters(UriUtil.Format("uploadid={0}", uploadId));

            return Service.ExecuteReceive<ListPartResponse>(method, objectName, raw);
        }

        #endregion

        #endregion

        #region Abortar Multipart Upload

        #region Abortar Assíncrono
        public async Task AbortMultipartUploadAsync(string objectName, string uploadId)
        {
            await Task.Factory.StartNew(() => this.AbortMultipartUpload(objectName, uploadId));
        }

        #endregion

        /// <summary>
        /// Sends a DELETE with the uploadid query, ending the multipart sequence without completing
        /// it.
        /// </summary>
        public void AbortMultipartUpload(string objectName, string uploadId)
        {
            if (String.IsNullOrEmpty(objectName))
                throw new ArgumentNullException("objectName");

            if (String.IsNullOrEmpty(uploadId))
                throw new ArgumentNullException("uploadId");

            const string method = "DELETE";

            string raw = UriUtil.CreateRequestParameters(UriUtil.Format("uploadid={0}", uploadId));

            Service.Execute(method, objectName, raw);
        }

        #endregion

        #endregion

        #region Delete File

        #region DeleteFile Assíncrono

        public async Task DeleteFileAsync(string objectName)
        {
            await Task.Factory.StartNew(() => this.DeleteFile(objectName));
        }

        #endregion

        /// <summary>
        /// Issues a DELETE on the object with no query string. Unlike the other operations,
        /// objectName is not checked here before the call.
        /// </summary>
        public void DeleteFile(string objectName)
        {
            const string method = "DELETE";
            const string raw = "";
            
            Service.Execute(method, objectName, raw);
        }

        #endregion

        #region Autenticar Usuário

        #region Autenticar Assíncrono

        public async Task<LoginResponse> AutenticarUsuarioAsync()
        {
            return await Task.Factory.StartNew(() => AutenticarUsuario());
        }

        #endregion

        /// <summary>
        /// Sends a GET to the fixed object name "login" with no query; the parsed LoginResponse is
        /// returned.
        /// </summary>
        public LoginResponse AutenticarUsuario()
        {
            const string method = "GET";
            const string objectName = "login";

            return Service.ExecuteReceive<LoginResponse>(method, objectName);
        }

        #endregion

        #region Download Arquivo

        #region Download Assíncrono

        public async Task<DownloadFileResponse> DownloadFileAsync(string destinationFolder, string objectName, string objectKey, bool replaceExistingFile, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            return await Task.Factory.StartNew(() => DownloadFile(destinationFolder, objectName, objectKey, replaceExistingFile, transferBytesPerSecond, transferProgress));
        }

        #endregion

        #region Download Síncrono

        /// <summary>
        /// Downloads an object into destinationFolder in resumable 10 MiB ranges through a
        /// temporary file, checks its digest, then moves it to its final name. A partial temporary
        /// file left from an earlier call is continued rather than restarted.
        /// </summary>
        public DownloadFileResponse DownloadFile(string destinationFolder, string objectName, string objectKey, bool replaceExistingFile, long transferBytesPerSecond, Action<TransferProgressEventArgs> transferProgress)
        {
            // The temporary name is the MD5 hex of the UTF-8 object name, so the same object
            // downloaded into the same folder reuses, and resumes, the same temporary file.
            string fileName = HashUtil.CalculateMD5(System.Text.Encoding.UTF8.GetBytes(objectName));
            // The size of each requested range: 10 * 1024 * 1024 = 10485760 bytes.
            const long fileBufferSize = 10 * 1024 * 1024;

            long contentPosition = -1;
            long contentLength = -1;

            // A trailing separator is ensured, because the paths below are built by plain string
            // concatenation.
            if (!destinationFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.CurrentCultureIgnoreCase))
                destinationFolder = destinationFolder + Path.DirectorySeparatorChar.ToString();

            var tempFileName = destinationFolder + fileName;

            // The target path is checked before any directory or file is created. An object name
            // such as "../x" is rejected.
            if (!IsPathInsideFolder(destinationFolder, destinationFolder + objectName))
                throw new ArgumentException("O nome do objeto aponta para fora da pasta de destino", "objectName");

            Directory.CreateDirectory(destinationFolder);

            var contentHash = string.Empty;
            long fileLength = 0;

            // OpenOrCreate keeps any existing partial content. FileShare.None stops a second
            // download of the same object from writing the file at the same time.
            using (Stream tempFileStream = new FileStream(tempFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 8192, false))
            {
                tempFileStream.Seek(0, SeekOrigin.End);
                // This sets the range end to one before the existing length, so the first range
                // starts where the file ends. A new empty file gives -1 and a first range of 0 to
                // 10485759; a 15728640-byte partial file resumes at 15728640.
                contentLength = tempFileStream.Position - 1;

                do
                {
                    contentPosition = contentLength + 1;
                    contentLength = contentPosition + fileBufferSize - 1;

                    // The temporary stream sits at its end, so each chunk is appended after the
                    // bytes already present.
                    DownloadResponse downloadResponse = DownloadChunk(objectName, objectKey, tempFileStream, contentPosition, contentLength, transferBytesPerSecond, transferProgress);
                    // The digest kept is from the last chunk's response, preferring the content
                    // hash over Content-MD5.
                    contentHash = !string.IsNullOrEmpty(downloadResponse.ContentHash) ? downloadResponse.ContentHash : downloadResponse.ContentMD5;

                    // The loop continues while the total size is beyond the range just requested.
                    // For a 25000000-byte object, ranges end at 10485759, 20971519 and 31457279,
                    // and the loop stops after the third, giving three requests.
                    fileLength = downloadResponse.FileLength;
                }
                while (fileLength > contentLength + 1);
            }

            var fileInfoTemp = new FileInfo(tempFileName);
            // An empty result is deleted so that the next call starts fresh instead of resuming
            // from nothing.
            if (fileInfoTemp.Length == 0)
            {
                fileInfoTemp.Delete();

                throw new Exception("Falha ao baixar o arquivo");
            }

            if (!string.IsNullOrEmpty(contentHash))
            {
                string calculatedHash = string.Empty;
                // A 32-character digest is taken as MD5 hex (128 bits); any other length is
                // checked as SHA-1.
                if (contentHash.Length == 32)
                {
                    calculatedHash = HashUtil.CalculateMD5FromFile(tempFileName);
                }
                else
                {
                    calculatedHash = HashUtil.CalculateHashFromFile(SHA1.Create(), tempFileName);
                }

                // The comparison is exact and case-sensitive. On a mismatch the temporary file is
                // deleted, so a retry downloads from the beginning.
                if (!calculatedHash.Equals(contentHash))
                {
                    fileInfoTemp.Delete();

                    throw new Exception("O resumo calculado não corresponde ao resumo informado pelo servidor. Baixe o arquivo novamente");
                }
            }

            // The final name comes from the object name; the folder check above is what keeps it
            // inside destinationFolder.
            var destinationFileName = destinationFolder + objectName;

            // With replaceExistingFile the old file is removed first. Otherwise FileUtil may pick
            // a different name, so the caller must use the returned FileName.
            if (replaceExistingFile)
                FileUtil.ExcluirArquivo(destinationFileName);
            else
                destinationFileName = FileUtil.VersionarNomeArquivoSeNecessario(destinationFileName);

            File.Move(tempFileName, destinationFileName);

            var response = new DownloadFileResponse();
            response.FileName = destinationFileName;

            // The same 32-character rule as above decides which field receives the digest. An
            // empty digest lands in ContentHash.
            if (contentHash.Length == 32)
            {
                response.ContentMD5 = contentHash;
            }
            else
            {
                response.ContentHash = contentHash;
            }

            response.FileLength = fileLength;

            return response;
        }

        /// <summary>
        /// Returns true only when path resolves strictly inside folder. The appended separator
        /// keeps a folder "/data" from matching "/data2/x", and the length test rejects the folder
        /// itself. Matching ignores case. For example, folder "/tmp/dl/" with "/tmp/dl/../x"
        /// resolves to "/tmp/x" and fails.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                fullFolder += Path.DirectorySeparatorChar;

            string fullPath = Path.GetFullPath(path);
            return fullPath.Length > fullFolder.Length && fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #endregion
    }
}
