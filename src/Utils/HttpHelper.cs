/*
 * Wraps HttpWebRequest for the updater's HTTP work. It covers text GETs with TLS retries, GET and
 * POST calls that take a token query, HEAD existence checks, size queries, ranged appends to a
 * local file and POSTs whose body is saved to disk. GetHttpResponse, Download and GetFileSize
 * overwrite the process-wide ServicePointManager certificate callback, and GetHttpResponse also
 * sets the protocol, so these settings carry over to every later request in the process. Most
 * methods turn failures into null, an empty string, -1 or false, while Download and LoadFile let
 * exceptions reach the caller.
 */
namespace AutoUpgrade.Utils {
	using log4net;
	using System;
	using System.IO;
	using System.Net;
	using System.Reflection;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;

	public static class HttpHelper {

		/// <summary>
		/// SSL证书验证函数（返回真则通过验证）
		/// </summary>
		private static bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
			// Accepts the server certificate only when no SslPolicyErrors were reported; installed
			// as the callback by GetHttpResponse.
			return errors == System.Net.Security.SslPolicyErrors.None;
		}


		/// <summary>
		/// Reads url as UTF-8 text with up to three attempts: first TLS 1.2, then TLS 1.2 plus TLS
		/// 1.0, then TLS 1.2 again. It returns the first body read, or null when all three attempts
		/// throw.
		/// </summary>
		public static string GetHttpResponse(string url) {
			WebResponse response = null;
			StreamReader reader = null;
			try {
				for (int i = 0; i < 3; i++) {
					try {
						// Reinstalled on each attempt because the callback is process-wide and
						// Download and GetFileSize replace it with ValidateServerCertificate.
						ServicePointManager.ServerCertificateValidationCallback = CheckCertificate;
						switch (i) {
							case 0:
								ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
								break;
							case 1:
								ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls;
								break;
							default:
								ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
								break;
						}
						// Stored in the shared static field so the catch blocks can abort it;
						// every call of this method uses that one slot.
						httpRequest = (HttpWebRequest)WebRequest.Create(url);
						httpRequest.Method = "GET";
						response = httpRequest.GetResponse();
						reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
						string responseText = reader.ReadToEnd();
						httpRequest.Abort();
						response.Close();
						reader.Close();
						reader.Dispose();
						return responseText;
					}
					catch (Exception) {
						// A failed attempt releases whatever was opened, swallows the exception
						// and moves on to the next protocol setting.
						httpRequest?.Abort();
						response?.Close();
						reader?.Close();
					}
				}
				// Reached only after all three attempts have thrown.
				return null;
			}
			catch (Exception) {
				httpRequest?.Abort();
				response?.Close();
				reader?.Close();
				return null;
			}
		}

		/// <summary>
		/// Sends a request with the given verb (GET by default) and a 20-second timeout, and
		/// returns the body read by a StreamReader with its default encoding detection. Any
		/// exception is logged and yields null.
		/// </summary>
		public static string HttpGet(string url, string token, string method = "GET", string contentType = "application/json") {
			string responseString = "";
			try {
				// A non-empty token only switches the query on: the value appended comes from
				// AppConfig.Token, not the parameter, and '?' is added as is, so url is expected
				// to carry no query yet.
				if (!string.IsNullOrEmpty(token)) {
					url = url + "?token=" + AppConfig.Token;
				}
				var wr = (HttpWebRequest)WebRequest.Create(url);
				wr.Timeout = 20000;
				wr.Method = method;
				wr.ContentType = contentType;
				HttpWebResponse response = (HttpWebResponse)wr.GetResponse();
				StreamReader streamReader = new StreamReader(response.GetResponseStream());
				responseString = streamReader.ReadToEnd();
				response.Close();
				return responseString;
			}
			catch (Exception e) {
				logger.Error(e.ToString());
				return null;
			}
		}

		/// <summary>
		/// POSTs paramString as UTF-8 JSON with a 10-second timeout and returns the body decoded as
		/// UTF-8. Any failure, including an error status that makes GetResponse throw, returns an
		/// empty string rather than null.
		/// </summary>
		public static string Post(string url, string paramString, string token = "") {
			try {
				string result = string.Empty;
				byte[] postData = Encoding.UTF8.GetBytes(paramString);
				if (!string.IsNullOrEmpty(token)) {
					url = url + "?token=" + AppConfig.Token;
				}
				WebRequest req = WebRequest.Create(url);
				req.Method = "POST";
				// The length is the UTF-8 byte count, not the character count; for example "é"
				// counts as 2.
				req.ContentLength = postData.Length;
				req.ContentType = "application/json";
				req.Timeout = 10000;
				using (Stream outputStream = req.GetRequestStream()) {
					outputStream.Write(postData, 0, postData.Length);
					outputStream.Close();
				}
				using (var resp = (HttpWebResponse)req.GetResponse()) {
					Stream s = resp.GetResponseStream();
					var buffer = ReadFully(s);
					s.Close();
					result = Encoding.UTF8.GetString(buffer);
				}
				return result;
			}
			catch (Exception) {
				return string.Empty;
			}
		}

		/// <summary>
		/// Copies the stream into memory in 512-byte chunks until Read returns 0 and leaves closing
		/// the stream to the caller; an empty stream gives an empty array.
		/// </summary>
		public static byte[] ReadFully(Stream stream) {
			byte[] buffer = new byte[512];
			using (var ms = new MemoryStream()) {
				while (true) {
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read <= 0)
						return ms.ToArray();
					ms.Write(buffer, 0, read);
				}
			}
		}

		public static bool CheckIfFileExists(string url) {
			var http = (HttpWebRequest)HttpWebRequest.Create(url);
			// HEAD asks the server for headers only. The result is true only for status 200, so
			// any other success code also gives false.
			http.Method = "HEAD";
			try {
				using (var response = (HttpWebResponse)http.GetResponse()) {
					return response.StatusCode == HttpStatusCode.OK;
				}
			}
			catch (WebException ex) {
				// HttpWebRequest throws WebException for error statuses. When a response is
				// attached, its code is still checked, so a 404 gives false. A failure with no
				// response also gives false, and other exception types propagate.
				if (ex.Response != null) {
					using (var response = (HttpWebResponse)ex.Response) {
						return response.StatusCode == HttpStatusCode.OK;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Resumes a download by asking for the bytes from offset onward and appending them to
		/// downloadSetup, so offset is expected to equal the file's current length. Exceptions
		/// propagate to the caller.
		/// </summary>
		public static void Download(string obsUrl, string downloadSetup, long offset) {
			int bufferSize = CommonMethod.GetBufferCache();
			ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
			var wbRequest = (HttpWebRequest)WebRequest.Create(obsUrl);
			wbRequest.Timeout = 10000;
			wbRequest.ReadWriteTimeout = 30000;
			// AddRange(offset) sends "bytes=offset-"; for example, offset 1048576 asks for
			// everything after the first MiB. Whatever body the server returns is appended as
			// received.
			wbRequest.AddRange(offset);
			using (HttpWebResponse webResponse = (HttpWebResponse)wbRequest.GetResponse()) {
				var httpStream = webResponse.GetResponseStream();
				// Append mode creates the file if it does not exist yet.
				using (Stream fileStream = new FileStream(downloadSetup, FileMode.Append)) {
					// The read buffer is twice the configured cache size.
					var bytes = new byte[bufferSize * 2];
					var num = httpStream.Read(bytes, 0, bytes.Length);
					while (num > 0) {
						fileStream.Write(bytes, 0, num);
						num = httpStream.Read(bytes, 0, bytes.Length);
					}
					fileStream.Close();
					httpStream.Close();
				}
			}
		}

		/// <summary>
		/// Returns the ContentLength of a GET response without reading the body, or -1 on any
		/// exception. ContentLength is itself -1 when no Content-Length header is sent, so -1 does
		/// not by itself mean the request failed.
		/// </summary>
		public static long GetFileSize(string obsUrl) {
			long fileSize = 0;
			try {
				ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
				var wbRequest = (HttpWebRequest)WebRequest.Create(obsUrl);
				wbRequest.Timeout = 30000;
				using (var webResponse = (HttpWebResponse)wbRequest.GetResponse()) {
					fileSize = webResponse.ContentLength;
				}
			}
			catch (Exception err) {
				logger.Error(err.Message);
				return -1;
			}
			return fileSize;
		}

		/// <summary>
		/// Same rule as CheckCertificate; installed by Download and GetFileSize.
		/// </summary>
		public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors) {
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		/// <summary>
		/// POSTs content as JSON and, only when the status is 200, streams the body into filePath,
		/// creating or truncating it. Other success statuses return false, and exceptions,
		/// including those for error statuses, propagate.
		/// </summary>
		public static bool LoadFile(string url, string filePath, string token, string content) {
			var re = false;
			var httpReq = (HttpWebRequest)WebRequest.Create(url);
			httpReq.Method = "POST";
			httpReq.ContentType = "application/json";
			var postData = Encoding.UTF8.GetBytes(content);
			httpReq.ContentLength = postData.Length;
			using (Stream outputStream = httpReq.GetRequestStream()) {
				outputStream.Write(postData, 0, postData.Length);
				outputStream.Close();
			}
			using (HttpWebResponse webResponse = (HttpWebResponse)httpReq.GetResponse()) {
				if (webResponse.StatusCode == HttpStatusCode.OK) {
					using (Stream httpStream = webResponse.GetResponseStream()) {
						using (Stream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
							httpStream.CopyTo(fs);
							re = true;
						}
					}
				}
			}
			return re;
		}
		/// <summary>
		/// Holds the request most recently made by GetHttpResponse so its catch blocks can abort
		/// it.
		/// </summary>
		static HttpWebRequest httpRequest = null;
		static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
