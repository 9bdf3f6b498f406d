/*
 * Wraps RestSharp for GET and POST calls whose response bodies are decompressed when needed and
 * then returned as text or deserialized with Newtonsoft.Json. The six typed request methods share
 * one path: InitHeaders copies the caller's headers and sets the timeout, default Accept headers
 * are added, the request runs, ResloveResponse turns any non-200 status into HttpRequestException
 * and parses the body, and WriteLog records the exchange. The static settings TimeOut,
 * ThrowException, AutoZipByHeader and LogHeader are shared by every call on every thread. The byte
 * and stream downloads bypass this path and write no trace entry.
 */
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FensaZo.Common.Extensions;

namespace Go.Common.Tools
{

    /// <summary>
    /// Returns the response headers together with the result. When AsyncPostWithResponseHeader
    /// meets an HttpRequestException, it sets Exception and leaves Data at its default instead of
    /// throwing.
    /// </summary>
    public class HttpResponse<T>
    {
        /// <summary>
        /// 应答的Headers
        /// </summary>
        public IReadOnlyCollection<HeaderParameter> Headers { get; set; }

        /// <summary>
        /// 反序列化后的数据
        /// </summary>
        public T Data { get; set; }

        /// <summary>
        /// 当应答不成功的时候有异常数据
        /// </summary>
        public HttpRequestException Exception { get; set; }

        public object ExtData { get; set; }
    }

    /// <summary>
    /// Static helpers over RestSharp. Each call builds a new RestClient and disposes it, and every
    /// request method writes its trace log in a finally block, so an entry is written whether the
    /// call returns or throws.
    /// </summary>
    public class HttpClientHelper
    {
        /// <summary>
        /// Value in seconds, which InitHeaders turns into the request timeout; 15 gives TimeSpan
        /// 00:00:15. The two download methods do not use it.
        /// </summary>
        public static int TimeOut { get; set; } = 15;
        /// <summary>
        /// When false, the typed methods log an HttpRequestException (from a non-200 response) and
        /// return default(T); when true they rethrow it. Exceptions of other types that escape the
        /// call are always rethrown.
        /// </summary>
        public static bool ThrowException { get; set; } = false;

        /// <summary>
        /// 如果Post 的时候存在content-encoding 头 就自动压缩当前Post数据的首部
        /// </summary>
        public static bool AutoZipByHeader { get; set; } = false;

        /// <summary>
        /// Lists the response header names copied into the trace entry. Names are compared with ==
        /// in WriteLog, so the match is case-sensitive; an empty set leaves out the response header
        /// section.
        /// </summary>
        public static HashSet<string> LogHeader { get; set; } = new() { "CorrelationID" };
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds one multi-line trace entry: URL, start time, elapsed time, body length, request
        /// headers, parameters, selected response headers and result. With logFlag false the result
        /// is cut to 500 characters, so a 2,000-character body logs 500 while a 120-character one
        /// logs whole.
        /// </summary>
        private static void WriteLog(string url, DateTime startTime, string paramaters, string result, long? contentLength, Dictionary<string, string> headers = null, bool logFlag = true, IReadOnlyCollection<HeaderParameter> responseHeaders = null)//日志
        {
            try
            {
                StringBuilder infos = new StringBuilder();
                infos.AppendLine($"RequestUri:{url}");
                infos.AppendLine($"EnterTime:{startTime.ToString("yyyy-MM-dd HH:mm:ss")}");
                // "#00000" pads the elapsed milliseconds to at least five digits, so 42.7 ms is
                // logged as 00043.
                infos.AppendLine($"CostTime:{DateTime.Now.Subtract(startTime).TotalMilliseconds.ToString("#00000")}");
                infos.AppendLine($"contentLength:{contentLength}");
                if (headers != null && headers.Count > 0)
                {
                    foreach (string key in headers.Keys)
                    {
                        infos.AppendLine($"{key}:{headers[key]}");
                    }
                }
                infos.AppendLine($"Paramaters:{paramaters}");
                if (responseHeaders != null && LogHeader.Count > 0)
                {
                    infos.AppendLine($"ResponseHeaders");
                    foreach (var item in LogHeader)
                    {
                        var find = responseHeaders.FirstOrDefault((it) => it.Name == item);
                        if (find != null) infos.AppendLine($"\t{item}:{find.Value}");
                    }
                }
                if (!logFlag)
                {
                    var value = result?.Length ?? 0;
                    if (value > 500) value = 500;
                    infos.AppendLine($"Result:{result.Substring(0, value)}");
                }
                else infos.AppendLine($"Result:{result}");

                infos.AppendLine("");
                logger.Trace(infos.ToString());
            }
            catch (Exception ex)
            {
                // If building the entry throws, the error is logged and a one-line fallback is
                // written, with the headers serialized through the SerializeObject extension.
                logger.Error(ex.ToString());
                logger.Trace($"{url} " + $"paramaters:{paramaters}result:{result}" + $"headers:{headers.SerializeObject()}");
            }
        }

        /// <summary>
        /// Only AsyncGetBytes uses these shared options; AutomaticDecompression asks the handler to
        /// decode gzip, deflate and brotli bodies, so RawBytes holds plain content there.
        /// </summary>
        static RestClientOptions configure = new RestClientOptions()
        {
            AutomaticDecompression = DecompressionMethods.All
        };

        private static bool RemoteCertificateValidate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            return error == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// get请求
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static async Task<byte[]> AsyncGetBytes(string url)
        {
            // Any status other than 200 throws, including other 2xx codes such as 204, with the
            // status, the success flag and the body in the message.
            var request = new RestRequest(url, Method.Get);
            using var client = new RestClient(configure);
            var response = await client.ExecuteAsync(request);
            if (response.StatusCode == HttpStatusCode.OK) return response.RawBytes;
            throw new Exception($"{response.StatusCode}:{response.IsSuccessful}:{response.Content}");
        }



        /// <summary>
        /// get请求 支持进度提示
        /// </summary>
        /// <param name="url"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static async Task<MemoryStream> AsyncGetStream(string url, Action<long, long> action, int tunkSize = 8000)
        {
            // ResponseHeadersRead lets the call return once headers arrive, so the writer below
            // can pull the body in chunks and report action(bytesSoFar, totalBytes).
            var request = new RestRequest(url, Method.Get);
            request.CompletionOption = HttpCompletionOption.ResponseHeadersRead;

            var raw = new MemoryStream();
            long? rawBytesNum = 0;
            string contentEncoding = "";

            // The buffer is reused for every read of at most tunkSize bytes. A 20,000-byte body
            // read in full 8,000-byte chunks reports progress at 8000, 16000 and 20000.
            byte[] buffer = new byte[tunkSize];
            request.AdvancedResponseWriter = (message, r) =>
            {
                // Content-Length and Content-Encoding are captured once; rawBytesNum starting at 0
                // marks that they have not been read yet.
                if (rawBytesNum == 0)
                {
                    rawBytesNum = message.Content.Headers.ContentLength;
                    contentEncoding = message.Content.Headers.ContentEncoding.FirstOrDefault();
                }

                var rawStream = message.Content.ReadAsStream();
                // Copying stops once the bytes written reach Content-Length. Without that header
                // rawBytesNum is null, the comparison is false and no bytes are copied.
                while (raw.Length < rawBytesNum)
                {
                    int length = rawStream.Read(buffer, 0, tunkSize);
                    if (length > 0)
                    {
                        raw.Write(buffer, 0, length);
                        if (action != null)
                        {
                            action(raw.Length, rawBytesNum.Value);
                        }
                    }
                }
                // The stream is rewound before decoding so that DecompressedStream, or the caller,
                // reads from the first byte.
                raw.Seek(0, SeekOrigin.Begin);
                if (!string.IsNullOrEmpty(contentEncoding))
                {
                    // raw is a captured local, so this reassignment changes the stream the method
                    // returns after GetAsync completes.
                    raw = DecompressedStream(raw, contentEncoding);
                }
                // The response reports 200 with no content because the body has already gone into
                // raw rather than through RestSharp.
                return new RestResponse(r)
                {
                    StatusCode = HttpStatusCode.OK,
                    Content = null,
                };
            };

            // The handler must not decode the body itself: that drops Content-Length and
            // Content-Encoding, which the writer above reads.
            using var client = new RestClient(new RestClientOptions { AutomaticDecompression = DecompressionMethods.None });
            await client.GetAsync(request);

            NLog.LogManager.GetCurrentClassLogger().Trace($"AsyncGetStream  {raw.Length} contentEncoding={contentEncoding} ");

            return raw;
        }



        /// <summary>
        /// POST请求-Text格式的JSON-参数作为body传入-服务端自动发序列化
        /// 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        [System.Obsolete("废弃")]
        public static async Task<T> AsyncPostWithHeader<T>(string url, string data, Dictionary<string, string> headers, string methodName = "", bool logFlag = true)
        {
            // methodName is ignored; the call is forwarded with a token that never cancels.
            return await AsyncPostWithHeader<T>(url, data, headers, new CancellationToken(), logFlag);
        }

        public static async Task<T> AsyncPostWithHeader<T>(string url, string data, Dictionary<string, string> headers, CancellationToken cancellationToken = default, bool logFlag = true)
        {
            var startTime = DateTime.Now;
            string result = string.Empty;
            long? contentLength = 0;
            IReadOnlyCollection<HeaderParameter> responseHeaders = null;
            try
            {
                var request = new RestRequest(url, Method.Post);
                // The body is encoded to UTF-8 up front so it can be gzip-compressed when
                // AutoZipByHeader is on and the caller supplied a Content-Encoding header.
                byte[] dataBuf = Encoding.UTF8.GetBytes(data);
                if (AutoZipByHeader && headers != null)
                {
                    if (headers.ContainsKey("Content-Encoding"))
                    {
                        dataBuf = ZipData(dataBuf, headers["Content-Encoding"]);
                    }
                }
                // InitHeaders may add an XML Content-Type to the dictionary, which decides the
                // branch below. A body like "<a/>" is sent as text under that type, while "{...}"
                // with no caller Content-Type is sent as JSON bytes.
                headers = InitHeaders(request, headers, data);
                if (headers == null || !headers.ContainsKey("Accept-Encoding")) request.AddHeader("Accept-Encoding", "gzip, deflate, br");
                if (headers == null || !headers.ContainsKey("Accept")) request.AddHeader("Accept", "*/*");
                // With no Content-Type the UTF-8 bytes go out as JSON. With one present, the body
                // goes out compressed under that type when zipping applies; otherwise the original
                // string is sent.
                if (headers == null || !headers.ContainsKey("Content-Type"))
                {
                    request.AddHeader("Content-Type", "application/json");
                    request.AddParameter("application/json", dataBuf, ParameterType.RequestBody);
                }
                else
                {
                    if (AutoZipByHeader && headers != null && headers.ContainsKey("Content-Encoding"))
                    {
                        //要添加Content-Type 头  压缩数据 指定Content-Type
                        var contentType = (string)request.Parameters.First((it) => (it.Type == ParameterType.HttpHeader) && (it.Name == "Content-Type")).Value;
                        request.AddBody(dataBuf, contentType);
                    }
                    else request.AddParameter("", data, ParameterType.RequestBody);
                }
                using var client = new RestClient();
                var response = await client.ExecuteAsync(request, cancellationToken);
                responseHeaders = response.Headers;
                // Out parameters write straight into these locals, so the finally block can log
                // the length even when ResloveResponse throws.
                return ResloveResponse<T>(out result, out contentLength, response);
            }
            catch (HttpRequestException ex)
            {
                logger.Error($"{ex.StatusCode} {ex.Message} ,{url} ");
                if (ThrowException) throw;
                return default;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The logged headers are the dictionary after InitHeaders, including an inferred
                // XML Content-Type, but not the default Accept headers added to the request.
                WriteLog(url, startTime, data, result, contentLength, headers, logFlag, responseHeaders);
            }
        }

        /// <summary>
        /// Any non-empty method name gives GZip output, because the name itself is not inspected;
        /// an empty name returns the input unchanged.
        /// </summary>
        private static byte[] ZipData(byte[] data, string zipMethon)
        {
            if (string.IsNullOrEmpty(zipMethon)) return data;
            using var compressedStream = new MemoryStream();
            using (var zipStream = new GZipStream(compressedStream, CompressionLevel.Optimal))
            {
                zipStream.Write(data, 0, data.Length);
            }

            return compressedStream.ToArray();
        }

        /// <summary>
        /// Creates the dictionary when it is null and returns it, so callers log the same object.
        /// The caller's own dictionary may gain an inferred Content-Type entry.
        /// </summary>
        private static Dictionary<string, string> InitHeaders(RestRequest request, Dictionary<string, string> headers, string data)
        {
            if (headers == null) headers = new Dictionary<string, string>();
            if (!headers.ContainsKey("Content-Type"))
            {
                if (!string.IsNullOrEmpty(data))
                {
                    string dataTrim = data.Trim();
                    // A body that is wrapped in angle brackets after trimming, such as " <req/> ",
                    // is marked as UTF-8 XML; any other body leaves Content-Type unset.
                    if (dataTrim.StartsWith("<") && dataTrim.EndsWith(">"))
                    {
                        headers.Add("Content-Type", "application/xml;charset=utf-8");
                    }
                }
            }
            if (headers != null && headers.Count > 0)
            {
                foreach (var keyValue in headers)
                {
                    // Every header except Host and Content-Length is copied onto the request.
                    if (keyValue.Key != "Host" && keyValue.Key != "Content-Length") request.AddHeader(keyValue.Key, keyValue.Value);
                }
            }
            request.Timeout = new TimeSpan(0, 0, TimeOut);
            return headers;
        }

        /// <summary>
        /// POST请求-Text格式的JSON-参数作为body传入-服务端自动发序列化
        /// 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static T PostWithHeader<T>(string url, string data, Dictionary<string, string> headers, string methodName = "methodName", bool logFlag = true)
        {
            // Synchronous counterpart of AsyncPostWithHeader with no compression step; methodName
            // is not used.
            var startTime = DateTime.Now;
            string result = string.Empty;
            long? contentLength = 0;
            IReadOnlyCollection<HeaderParameter> responseHeaders = null;
            try
            {
                var request = new RestRequest(url, Method.Post);
                headers = InitHeaders(request, headers, data);
                if (headers == null || !headers.ContainsKey("Accept-Encoding")) request.AddHeader("Accept-Encoding", "gzip, deflate, br");
                if (headers == null || !headers.ContainsKey("Accept")) request.AddHeader("Accept", "*/*");
                if (headers == null || !headers.ContainsKey("Content-Type"))
                {
                    request.AddHeader("Content-Type", "application/json");
                    request.AddParameter("application/json", data, ParameterType.RequestBody);
                }
                else
                {
                    request.AddParameter("", data, ParameterType.RequestBody);
                }
                using var client = new RestClient();
                // Blocking on .Result holds the calling thread until the response arrives.
                var response = client.ExecuteAsync(request).Result;
                responseHeaders = response.Headers;
                return ResloveResponse<T>(out result, out contentLength, response);
            }
            catch (HttpRequestException e)
            {
                logger.Error($"{e.StatusCode} {e.Message} ,{url} ");
                if (ThrowException) throw;
                return default;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                WriteLog(url, startTime, data, result, contentLength, headers, logFlag, responseHeaders);
            }
        }

        [System.Obsolete("废弃")]
        public static async Task<HttpResponse<T>> AsyncPostWithResponseHeader<T>(string url, string data, Dictionary<string, string> headers, bool logFlag = true)
        {
            // Forwards with the default token.
            return await AsyncPostWithResponseHeader<T>(url, data, headers, default, logFlag);
        }

        public static async Task<HttpResponse<T>> AsyncPostWithResponseHeader<T>(string url, string data, Dictionary<string, string> headers, CancellationToken cancellationToken = default, bool logFlag = true)
        {
            var startTime = DateTime.Now;
            string result = string.Empty;
            long? contentLength = 0;
            HttpResponse<T> httpResponse = new HttpResponse<T>();
            // The request is created outside the try block so the finally block can read the
            // headers actually placed on it.
            var request = new RestRequest(url, Method.Post);
            try
            {
                headers = InitHeaders(request, headers, data);

                // The body is added before the headers; when no Content-Type is known, a second
                // JSON-typed body parameter is added below.
                request.AddBody(data, null);
                if (headers == null || !headers.ContainsKey("Accept-Encoding")) request.AddHeader("Accept-Encoding", "gzip, deflate, br");
                if (headers == null || !headers.ContainsKey("Accept")) request.AddHeader("Accept", "*/*");
                if (headers == null || !headers.ContainsKey("Content-Type"))
                {
                    request.AddHeader("Content-Type", "application/json");
                    request.AddParameter("application/json", data, ParameterType.RequestBody);
                }

                using var client = new RestClient();
                var response = await client.ExecuteAsync(request, cancellationToken);

                httpResponse.Headers = response.Headers;
                httpResponse.Data = ResloveResponse<T>(out result, out contentLength, response);
                return httpResponse;
            }
            catch (HttpRequestException ex)
            {
                logger.Error($"{ex.StatusCode} {ex.Message} ,{url} ");
                httpResponse.Exception = ex;
                return httpResponse;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The log lists the headers really set on the request, including the defaults
                // added here. If collecting them throws, it falls back to the caller's dictionary.
                Dictionary<string, string> realHeader = new Dictionary<string, string>();
                try
                {
                    foreach (var item in request.Parameters.Where((it) => it.Type == ParameterType.HttpHeader))
                    {
                        realHeader.Add(item.Name, (string)item.Value);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.ToString());
                    realHeader = headers;
                }

                // httpResponse.Headers is still null when the call failed before a response came
                // back, so no response headers are logged.
                WriteLog(url, startTime, data, result, contentLength, realHeader, logFlag, httpResponse.Headers);
            }
        }

        /// <summary>
        /// POST请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <param name="methodName"></param>
        /// <returns></returns>
        [System.Obsolete("废弃")]
        public static async Task<T> AsyncPostJsonWithHeader<T>(string url, string data, Dictionary<string, string> headers, string methodName = "", bool logFlag = true)
        {
            // methodName is ignored; the call is forwarded with a token that never cancels.
            return await AsyncPostJsonWithHeader<T>(url, data, headers, new CancellationToken(), logFlag);
        }

        public static async Task<T> AsyncPostJsonWithHeader<T>(string url, string json, Dictionary<string, string> headers, CancellationToken cancellationToken = default, bool logFlag = true)
        {
            var startTime = DateTime.Now;
            string result = string.Empty;
            long? contentLength = 0;
            IReadOnlyCollection<HeaderParameter> responseHeaders = null;
            try
            {
                var request = new RestRequest(url, Method.Post);
                // The body is always typed application/json. If the text is wrapped in angle
                // brackets, InitHeaders still adds an XML Content-Type header.
                request.AddBody(json, "application/json");
                headers = InitHeaders(request, headers, json);
                if (headers == null || !headers.ContainsKey("Accept-Encoding")) request.AddHeader("Accept-Encoding", "gzip, deflate, br");
                if (headers == null || !headers.ContainsKey("Accept")) request.AddHeader("Accept", "*/*");
                using var client = new RestClient();
                var response = await client.ExecuteAsync(request, cancellationToken);
                responseHeaders = response.Headers;
                return ResloveResponse<T>(out result, out contentLength, response);
            }
            catch (HttpRequestException ex)
            {
                logger.Error($"{ex.StatusCode} {ex.Message} ,{url} ");
                if (ThrowException) throw;
                return default;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                WriteLog(url, startTime, json, result, contentLength, headers, logFlag, responseHeaders);
            }
        }

        /// <summary>
        ///  处理 响应
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="result"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private static T ResloveResponse<T>(out string result, out long? lenght, RestResponse response)
        {
            // Both out values are set first so they are defined on every exit. The length is the
            // raw, possibly compressed, byte count, and it is null when RawBytes is null.
            lenght = 0;
            result = "";
            try
            {
                lenght = response.RawBytes?.Length;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // With no Content-Encoding reported, Content is taken as RestSharp decoded it;
                    // otherwise the raw bytes go through DecompressedStream and are read as UTF-8.
                    if (response.ContentEncoding == null || response.ContentEncoding.Count == 0) result = response.Content;
                    else
                    {
                        var contentEncoding = response.ContentEncoding.FirstOrDefault();

                        var raw = DecompressedStream(new MemoryStream(response.RawBytes), contentEncoding);
                        result = Encoding.UTF8.GetString(raw.ToArray());
                    }
                }
                else
                {
                    var body = string.Empty;
                    if (response.RawBytes != null) body = System.Text.Encoding.UTF8.GetString(response.RawBytes);
                    // Any status other than 200, including 201, becomes HttpRequestException
                    // carrying the status code, the transport error message and the body as UTF-8.
                    throw new System.Net.Http.HttpRequestException($"{response.StatusCode}:{response.IsSuccessful}:{response.ErrorException?.Message}:{body}", null, response.StatusCode);
                }

                // For T = string the text is returned as it is; any other T is parsed as JSON, so
                // "{\"id\":5}" fills a type with an Id property.
                if (typeof(T) == typeof(string))
                {
                    return (T)Convert.ChangeType(result, typeof(T));
                }

                return JsonConvert.DeserializeObject<T>(result);
            }
            catch (HttpRequestException e1)
            {
                logger.Error(e1.ToString());
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return default;
            }
        }

        /// <summary>
        /// An encoding that contains "br" is Brotli-decoded, an empty one returns the input, and
        /// any other is logged and returned still compressed. Closing the BrotliStream also
        /// disposes rawStream.
        /// </summary>
        private static MemoryStream DecompressedStream(MemoryStream rawStream, string contentEncoding)
        {
            if (string.IsNullOrEmpty(contentEncoding)) return rawStream;
            if (contentEncoding.Contains("br"))
            {
                using (MemoryStream uncompressed = new MemoryStream())
                {
                    using (BrotliStream brotli = new BrotliStream(rawStream, CompressionMode.Decompress))
                    {
                        brotli.CopyTo(uncompressed);
                    }
                    // A copy, open and at its start, as uncompressed is disposed on return.
                    return new MemoryStream(uncompressed.ToArray());
                }
            }
            NLog.LogManager.GetCurrentClassLogger().Error("DecompressedStream 未支持 " + contentEncoding);
            return rawStream;
        }

        [System.Obsolete("废弃")]
        public static async Task<T> AsyncGetWithHeader<T>(string url, Dictionary<string, string> headers, string methodName = "", bool logFlag = true)
        {
            // methodName is ignored; the call is forwarded with a token that never cancels.
            return await AsyncGetWithHeader<T>(url, headers, new CancellationToken(), logFlag);
        }

        public static async Task<T> AsyncGetWithHeader<T>(string url, Dictionary<string, string> headers, CancellationToken cancellationToken = default, bool logFlag = true)
        {
            var startTime = DateTime.Now;
            string result = string.Empty;
            long? contentLength = 0;
            IReadOnlyCollection<HeaderParameter> responseHeaders = null;
            try
            {
                var request = new RestRequest(url, Method.Get);
                // An empty body is passed, so no Content-Type is inferred, and the log records
                // empty parameters.
                headers = InitHeaders(request, headers, string.Empty);
                if (headers == null || !headers.ContainsKey("Accept-Encoding")) request.AddHeader("Accept-Encoding", "gzip, deflate, br");
                if (headers == null || !headers.ContainsKey("Accept")) request.AddHeader("Accept", "*/*");
                using var client = new RestClient();
                var response = await client.ExecuteAsync(request, cancellationToken);
                responseHeaders = response.Headers;
                return ResloveResponse<T>(out result, out contentLength, response);
            }
            catch (HttpRequestException ex)
            {
                logger.Error($"{ex.StatusCode} {ex.Message} ,{url} ");
                if (ThrowException) throw;
                return default;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                WriteLog(url, startTime, string.Empty, result, contentLength, headers, logFlag, responseHeaders);
            }
        }

        /// <summary>
        /// Get请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="headers"></param>
        /// <param name="methodName"></param>
        /// <returns></returns>
        public static T GetWithHeader<T>(string url, Dictionary<string, string> headers, string methodName = "", bool logFlag = true)
        {
            // Same steps as AsyncGetWithHeader, but it uses the blocking Execute and takes no
            // cancellation token.
            var startTime = DateTime.Now;
            string result = string.Empty;
            long? contentLength = 0;
            IReadOnlyCollection<HeaderParameter> responseHeaders = null;
            try
            {
                var request = new RestRequest(url, Method.Get);
                headers = InitHeaders(request, headers, string.Empty);
                if (headers == null || !headers.ContainsKey("Accept-Encoding")) request.AddHeader("Accept-Encoding", "gzip, deflate, br");
                if (headers == null || !headers.ContainsKey("Accept")) request.AddHeader("Accept", "*/*");

                using var client = new RestClient();
                var response = client.Execute(request);
                responseHeaders = response.Headers;
                return ResloveResponse<T>(out result, out contentLength, response);
            }
            catch (HttpRequestException e)
            {
                logger.Error($"{e.StatusCode} {e.Message} ,{url} ");
                if (ThrowException) throw;
                return default;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                WriteLog(url, startTime, string.Empty, result, contentLength, headers, logFlag, responseHeaders);
            }
        }


    }


}
