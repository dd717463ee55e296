// Stand-in for the ad server that VSCore talks to: serves a folder's ads.json and files, echoes posted tracking data.
// It is reached over HTTPS as a proxy: CONNECT tunnels end in TLS with a self-signed certificate for ads-api.example, which it adds to the user's trusted roots.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace AdServer
{
	public static class Server
	{
		public static void Main(string[] args)
		{
			Start(args[0], int.Parse(args[1]), args[2]);
			Console.WriteLine("Ad server on port " + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start(string folder, int port, string login)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://+:" + (port + 1) + "/");
			listener.Start();
			string authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(login));
			Task.Run(() =>
			{
				while (true)
					Answer(listener.GetContext(), folder, authorization);
			});
			X509Certificate2 certificate = new CertificateRequest("CN=ads-api.example", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectName, "ads-api.example", false));
				store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
			}
			TcpListener proxy = new TcpListener(IPAddress.Loopback, port);
			proxy.Start();
			Task.Run(() =>
			{
				while (true)
				{
					NetworkStream client = proxy.AcceptTcpClient().GetStream();
					Task.Run(() => Tunnel(client, certificate, port + 1));
				}
			});
		}

		private static void Tunnel(NetworkStream client, X509Certificate2 certificate, int port)
		{
			StreamReader reader = new StreamReader(client);
			while (!string.IsNullOrEmpty(reader.ReadLine()))
			{
			}
			byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
			client.Write(established, 0, established.Length);
			SslStream tls = new SslStream(client);
			tls.AuthenticateAsServer(certificate);
			NetworkStream server = new TcpClient("127.0.0.1", port).GetStream();
			server.CopyToAsync(tls);
			tls.CopyTo(server);
		}

		private static void Answer(HttpListenerContext context, string folder, string authorization)
		{
			HttpListenerRequest request = context.Request;
			string path = request.Url.AbsolutePath;
			byte[] body = new byte[0];
			if (request.HttpMethod != "POST")
			{
				string file = Path.Combine(folder, path.TrimStart('/'));
				if (File.Exists(file))
					body = File.ReadAllBytes(file);
				else
					context.Response.StatusCode = 404;
			}
			else if (request.Headers["Authorization"] != authorization)
				context.Response.StatusCode = 401;
			else if (path == "/api/ads")
				body = File.ReadAllBytes(Path.Combine(folder, "ads.json"));
			else if (path == "/api/app" || path == "/api/track")
			{
				string form = new StreamReader(request.InputStream).ReadToEnd();
				body = Convert.FromBase64String(HttpUtility.ParseQueryString(form)["body"]);
				Console.WriteLine(path + ": " + Encoding.UTF8.GetString(body));
			}
			else
				context.Response.StatusCode = 404;
			Console.WriteLine(request.HttpMethod + " " + request.Url + " " + context.Response.StatusCode);
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
	}
}
