// Stand-in for the maker's OWSSDK library, which no registry serves: only what src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using OWSSDK.Data;
using OWSSDK.Utils;

namespace OWSSDK
{
    /// <summary>
    /// Sends signed requests to the service, moving on to the next endpoint when one fails.
    /// </summary>
    public class ServiceClient
    {
        public const string DateHeader = "X-Ows-Date";
        public const string ApplicationHeader = "X-Ows-Application";

        private readonly string _applicationName;
        private readonly string _applicationVersion;
        private readonly string _accessKey;
        private readonly string _secretKey;

        public string Service { get; set; }

        public string Application { get; set; }

        public bool PreventCache { get; set; }

        public AuthorizationServicesEnum AuthorizationService { get; set; } = AuthorizationServicesEnum.Talberia2;

        public ServiceEndPointCollection ServiceEndPointCollection { get; }

        public ServiceClient(string applicationName, string applicationVersion, ServiceEndPoint endPoint, string service, string application, string accessKey, string secretKey)
            : this(applicationName, applicationVersion, new ServiceEndPointCollection { endPoint }, service, application, accessKey, secretKey)
        {
        }

        public ServiceClient(string applicationName, string applicationVersion, ServiceEndPointCollection endpointCollection, string service, string application, string accessKey, string secretKey)
        {
            _applicationName = applicationName;
            _applicationVersion = applicationVersion;
            ServiceEndPointCollection = endpointCollection;
            Service = service;
            Application = application;
            _accessKey = accessKey;
            _secretKey = secretKey;
        }

        #region Signing

        public SortedDictionary<string, string> GetCanonicalizedHeaders(string method, Uri uri)
        {
            return GetCanonicalizedHeaders(method, uri, null, -1, null);
        }

        /// <summary>
        /// The request's headers with an Authorization of "scheme accessKey:signature".
        /// </summary>
        public SortedDictionary<string, string> GetCanonicalizedHeaders(string method, Uri uri, string contentType, long contentLength, string contentMD5)
        {
            var headers = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(contentType))
                headers["Content-Type"] = contentType;
            if (contentLength >= 0)
                headers["Content-Length"] = contentLength.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(contentMD5))
                headers["Content-MD5"] = contentMD5;
            headers[DateHeader] = DateTime.UtcNow.ToString("R");
            headers[ApplicationHeader] = _applicationName + "/" + _applicationVersion;
            headers["Authorization"] = string.Format("{0} {1}:{2}", AuthorizationService, _accessKey,
                Sign(_secretKey, method, contentMD5, contentType, headers[DateHeader], uri.PathAndQuery));
            return headers;
        }

        /// <summary>
        /// HMAC-SHA256, in base64, of the method, the content headers, the date and the path with its query.
        /// </summary>
        public static string Sign(string secretKey, string method, string contentMD5, string contentType, string date, string pathAndQuery)
        {
            string text = string.Join("\n", method, contentMD5 ?? string.Empty, contentType ?? string.Empty, date, pathAndQuery);
            return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secretKey), Encoding.UTF8.GetBytes(text)));
        }

        #endregion

        #region Requests

        public HttpWebRequest CreateWebRequest(string method, Uri uri, SortedDictionary<string, string> headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            foreach (var header in headers)
            {
                switch (header.Key.ToLowerInvariant())
                {
                    case "content-type":
                        request.ContentType = header.Value;
                        break;
                    case "content-length":
                        request.ContentLength = long.Parse(header.Value, CultureInfo.InvariantCulture);
                        break;
                    case "range":
                        string[] range = header.Value.Substring("bytes=".Length).Split('-');
                        request.AddRange(long.Parse(range[0], CultureInfo.InvariantCulture), long.Parse(range[1], CultureInfo.InvariantCulture));
                        break;
                    default:
                        request.Headers[header.Key] = header.Value;
                        break;
                }
            }
            return request;
        }

        /// <summary>
        /// The response, also when its status is an error.
        /// </summary>
        public HttpWebResponse GetHttpWebResponse(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return response;
            }
        }

        public T GetObjectByResponse<T>(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        public void Execute(string method, string objectName, string raw)
        {
            Send<object>(method, objectName, raw, null, null);
        }

        public TResponse Execute<TRequest, TResponse>(string method, string objectName, string raw, TRequest body)
        {
            var buffer = new MemoryStream();
            new XmlSerializer(typeof(TRequest)).Serialize(buffer, body);
            return Send<TResponse>(method, objectName, raw, null, buffer.ToArray());
        }

        public T ExecuteReceive<T>(string method, string objectName)
        {
            return ExecuteReceive<T>(method, objectName, string.Empty);
        }

        public T ExecuteReceive<T>(string method, string objectName, string raw)
        {
            return ExecuteReceive<T>(method, objectName, raw, null);
        }

        public T ExecuteReceive<T>(string method, string objectName, string raw, string contentMD5)
        {
            return Send<T>(method, objectName, raw, contentMD5, null);
        }

        /// <summary>
        /// One signed request, with an XML body when body is not null; the XML answer is read back
        /// unless T is object, and an error status is thrown as a ServiceException.
        /// </summary>
        private T Send<T>(string method, string objectName, string raw, string contentMD5, byte[] body)
        {
            ServiceEndPointCollection.MarkStartEndPoint();
            bool tryAgain = false;
            do
            {
                Uri uri = UriUtil.GetEndpointUri(ServiceEndPointCollection.GetServiceEndPoint(), Service, Application, objectName, raw, PreventCache);
                var headers = GetCanonicalizedHeaders(method, uri, body == null ? null : "application/xml", body == null ? -1 : body.Length, contentMD5);
                try
                {
                    var request = CreateWebRequest(method, uri, headers);
                    if (body != null)
                    {
                        using (Stream stream = request.GetRequestStream())
                            stream.Write(body, 0, body.Length);
                    }
                    using (var response = GetHttpWebResponse(request))
                    {
                        if ((int)response.StatusCode >= 300)
                            throw new ServiceException(response.StatusCode, GetObjectByResponse<Error>(response));
                        return typeof(T) == typeof(object) ? default(T) : GetObjectByResponse<T>(response);
                    }
                }
                catch (Exception ex)
                {
                    CatchResponseExceptionHandler(ex, ref tryAgain);
                }
            } while (tryAgain);
            return default(T);
        }

        #endregion

        #region Endpoints

        /// <summary>
        /// Whether the current endpoint answers a GET on its root.
        /// </summary>
        public ServiceCheckResult Check()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(ServiceEndPointCollection.GetServiceEndPoint().Address);
                using (var response = GetHttpWebResponse(request))
                {
                    return response.StatusCode == HttpStatusCode.OK
                        ? new ServiceCheckResult(true, null)
                        : new ServiceCheckResult(false, new ServiceException(response.StatusCode, null));
                }
            }
            catch (Exception ex)
            {
                return new ServiceCheckResult(false, ex);
            }
        }

        /// <summary>
        /// Moves to the next endpoint since the mark that answers; the given failure when none does.
        /// </summary>
        public ServiceCheckResult MoveNextEndPoint(ServiceCheckResult result)
        {
            while (ServiceEndPointCollection.MoveNextEndPoint())
            {
                var check = Check();
                if (check.Success)
                    return check;
            }
            return result;
        }

        /// <summary>
        /// An endpoint that can't be reached, or answers 5xx, hands the request on to the next one
        /// that answers (tryAgain); anything else, or no endpoint left, is thrown as it is.
        /// </summary>
        public void CatchResponseExceptionHandler(Exception ex, ref bool tryAgain)
        {
            var serviceException = ex as ServiceException;
            bool moveOn = serviceException != null ? (int)serviceException.StatusCode >= 500 : ex is WebException || ex is IOException;
            if (!moveOn || !MoveNextEndPoint(new ServiceCheckResult(false, ex)).Success)
                ExceptionDispatchInfo.Capture(ex).Throw();
            tryAgain = true;
        }

        #endregion
    }
}
