/*
 * Small HTTP client for GET and form POST requests that keeps one cookie container across calls,
 * so cookies set by one response are sent with later requests. Request bodies and decoded
 * responses both use the instance encoding, which is ISO-8859-1 unless SetEncoding changes it.
 */
using System.Text;
using System.Net;
using System.IO;

namespace NntpApp.util {
	public class HttpClient {
		public const string UserAgentFirefox = "Mozilla/5.0 (Windows; U; Windows NT 5.1; de-DE; rv:1.7.6) Gecko/20050321 Firefox/1.0.2";

		public string UserAgent = UserAgentFirefox;
		private Encoding encoding = Encoding.GetEncoding("ISO-8859-1");
		private CookieContainer cookies = new CookieContainer();
		
		public HttpClient() {}
		
		/*
		 * HTTP POST with a string and returns the server response
		 */ 
		public byte[] GetBytesByPost(string url, string postData) {
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new System.Uri(url));
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			req.KeepAlive = false;
			PrepareRequest(req);

			// The body is encoded with the same encoding used to decode replies, and ContentLength
			// is set before the request stream is opened.
			byte[] bytes = encoding.GetBytes(postData); 
			req.ContentLength = bytes.Length;
			Stream os = req.GetRequestStream();
			os.Write(bytes, 0, bytes.Length);
			os.Close();

			return ReadResponse(req);
		}
		public string GetString(string url)
		{
			byte[] data = GetBytes(url);
			return encoding.GetString(data);
		}

		public string GetStringByPost(string url, string postData)
		{
			byte[] buf = GetBytesByPost(url, postData);
			return encoding.GetString(buf);
		}

		public byte[] GetBytes(string url)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new System.Uri(url));
			PrepareRequest(req);
			byte[] data = ReadResponse(req);
			// A missing response stream yields an empty array instead of null.
			if (data == null) data = new byte[0];
			return data;
		}

		public void DeleteCookies() {
			// Swapping in a new container drops all cookies for requests prepared after this call.
			this.cookies = new CookieContainer();
		}

		public void SetEncoding(Encoding encoding) {
			this.encoding = encoding;
		}

		public string Encode(string str) {
			return HttpUtil.UrlEncode(str, encoding);
		}

		public string ToString(byte[] data) {
			return encoding.GetString(data);
		}

		private byte[] ReadResponse(HttpWebRequest req)
		{
			byte[] data = null;
			HttpWebResponse res = (HttpWebResponse)req.GetResponse();
			cookies.Add(res.Cookies);
			try	
			{
				Stream instream = res.GetResponseStream();
				if (instream != null)
				{
					data = StreamUtil.ToByteArray(instream);
					instream.Close();
				}
			}
			finally	
			{
				res.Close();
			}
			return data;
		}
		
		/// <summary>
		/// Every request shares the same cookie container and the system default proxy.
		/// </summary>
		private void PrepareRequest(HttpWebRequest req) {
			req.UserAgent = this.UserAgent;
			req.CookieContainer = cookies;
			req.Proxy = WebRequest.DefaultWebProxy;
		}

	}
	
}
