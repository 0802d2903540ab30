/*
 * Tests HttpHelper against an in-process HttpListener on a loopback port. The constructor starts
 * the listener and a background loop that answers one request at a time. xUnit creates a new
 * instance for each test, so each test gets its own port and listener, and Dispose closes the
 * listener.
 */
namespace AutoUpgrade.Tests {
	using AutoUpgrade.Utils;
	using System;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading.Tasks;
	using Xunit;

	/// <summary>
	/// 在 127.0.0.1 的空闲端口上提供服务：/file 返回 "0123456789"（支持 Range），/echo 返回收到的查询和正文，其余 404
	/// </summary>
	public class HttpHelperTests : IDisposable {
		private readonly HttpListener listener = new HttpListener();
		/// <summary>
		/// FreePort runs when the field is initialized, before the constructor adds the prefix.
		/// </summary>
		private readonly string url = "http://127.0.0.1:" + FreePort() + "/";

		public HttpHelperTests() {
			this.listener.Prefixes.Add(this.url);
			this.listener.Start();
			Task.Run(() => {
				while (this.listener.IsListening) {
					var context = this.listener.GetContext();
					var request = context.Request;
					var response = context.Response;
					var body = new byte[0];
					if (request.Url.AbsolutePath == "/file") {
						// A header such as bytes=5- loses its six-character prefix and trailing
						// dash, leaving 5. The body is then 56789 with status 206.
						var offset = request.Headers["Range"] == null ? 0 : int.Parse(request.Headers["Range"].Substring(6).TrimEnd('-'));
						body = Encoding.UTF8.GetBytes("0123456789".Substring(offset));
						response.StatusCode = offset > 0 ? 206 : 200;
					}
					else if (request.Url.AbsolutePath == "/echo") {
						// Echoes the method, the raw query including its question mark, and the
						// body. For example, a POST with {"a":1} gives POST{"a":1}.
						body = Encoding.UTF8.GetBytes(request.HttpMethod + request.Url.Query + new StreamReader(request.InputStream).ReadToEnd());
					}
					else {
						response.StatusCode = 404;
					}
					response.ContentLength64 = body.Length;
					// A HEAD request still gets the full Content-Length, 10 for /file, but no body
					// bytes.
					if (request.HttpMethod != "HEAD") {
						response.OutputStream.Write(body, 0, body.Length);
					}
					response.Close();
				}
			});
		}

		public void Dispose() {
			this.listener.Close();
		}

		private static int FreePort() {
			// Port 0 lets the system pick a free port, which is read and then released for the
			// HttpListener to use.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		[Fact]
		public void GetsTheBody() {
			Assert.Equal("GET", HttpHelper.GetHttpResponse(this.url + "echo"));
			AppConfig.Token = "abc";
			// After the token is set, the echo shows that the request carried the query
			// ?token=abc.
			Assert.Equal("GET?token=abc", HttpHelper.HttpGet(this.url + "echo", "t"));
			Assert.Equal(10, HttpHelper.GetFileSize(this.url + "file"));
			// A 404 is expected to give null from both getters.
			Assert.Null(HttpHelper.HttpGet(this.url + "missing", ""));
			Assert.Null(HttpHelper.GetHttpResponse(this.url + "missing"));
			// Expects the process-wide protocol to have been set to TLS 1.2 by the helpers.
			Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
		}

		[Fact]
		public void PostsJson() {
			Assert.Equal("POST{\"a\":1}", HttpHelper.Post(this.url + "echo", "{\"a\":1}"));
			// Posting to a port with nothing listening is expected to give an empty string rather
			// than an exception.
			Assert.Equal("", HttpHelper.Post("http://127.0.0.1:" + FreePort() + "/echo", "{}"));
			var path = Path.GetTempFileName();
			// LoadFile is expected to post the JSON and write the response body into path.
			Assert.True(HttpHelper.LoadFile(this.url + "echo", path, "", "{\"b\":2}"));
			Assert.Equal("POST{\"b\":2}", File.ReadAllText(path));
			File.Delete(path);
		}

		[Fact]
		public void ChecksAndDownloadsFiles() {
			Assert.True(HttpHelper.CheckIfFileExists(this.url + "file"));
			Assert.False(HttpHelper.CheckIfFileExists(this.url + "missing"));
			var path = Path.GetTempFileName();
			File.WriteAllText(path, "01234");
			// The file already holds the first five bytes. Passing 5 is expected to fetch only the
			// rest, 56789, through the Range handling above, which completes the ten bytes.
			HttpHelper.Download(this.url + "file", path, 5);
			Assert.Equal("0123456789", File.ReadAllText(path));
			File.Delete(path);
		}
	}
}
