// Stand-in for the ad server that VSCore talks to: serves a folder's ads.json and files, echoes posted tracking data.
using System;
using System.IO;
using System.Net;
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
			listener.Prefixes.Add("http://+:" + port + "/");
			listener.Start();
			string authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(login));
			Task.Run(() =>
			{
				while (true)
					Answer(listener.GetContext(), folder, authorization);
			});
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
