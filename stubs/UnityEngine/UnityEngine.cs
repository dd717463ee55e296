// Stand-in for the Unity engine: only the members that src/ calls, run on plain .NET.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class MonoBehaviour
	{
		/// <summary>
		/// Runs the routine to its end on the calling thread before returning. It sleeps the given
		/// time for WaitForSeconds, polls until isDone for WWW, and sleeps 10 ms for anything else,
		/// WaitForEndOfFrame included. Unity instead returns a Coroutine after the first step and
		/// resumes the routine on later frames.
		/// </summary>
		public void StartCoroutine(IEnumerator routine)
		{
			while (routine.MoveNext())
			{
				WWW www = routine.Current as WWW;
				WaitForSeconds wait = routine.Current as WaitForSeconds;
				if (www == null)
					Thread.Sleep(wait == null ? 10 : (int)(wait.seconds * 1000));
				while (www != null && !www.isDone)
					Thread.Sleep(1);
			}
		}
	}

	public class WaitForEndOfFrame
	{
	}

	public class WaitForSeconds
	{
		public readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public class WWW : IDisposable
	{
		private static readonly HttpClient client = new HttpClient();
		private readonly HttpRequestMessage request;
		private long read, length;

		public byte[] bytes { get; private set; }
		public string error { get; private set; }
		public bool isDone { get; private set; }
		public float progress { get { return length > 0 ? (float)read / length : 0; } }
		public string text { get { return bytes == null ? "" : Encoding.UTF8.GetString(bytes); } }

		public WWW(string url) : this(url, null, null)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
			if (postData != null)
				request.Content = new ByteArrayContent(postData);
			if (headers != null)
				foreach (KeyValuePair<string, string> header in headers)
					if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
						request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
			Task.Run(Fetch);
		}

		private async Task Fetch()
		{
			try
			{
				using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
				{
					length = response.Content.Headers.ContentLength ?? 0;
					MemoryStream body = new MemoryStream();
					using (Stream stream = await response.Content.ReadAsStreamAsync())
					{
						byte[] buffer = new byte[8192];
						int n;
						while ((n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
						{
							body.Write(buffer, 0, n);
							read += n;
						}
					}
					bytes = body.ToArray();
					if (!response.IsSuccessStatusCode)
						error = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				SocketException socket = e.GetBaseException() as SocketException;
				error = socket != null && socket.SocketErrorCode == SocketError.HostNotFound ? "Could not resolve host: " + request.RequestUri.Host : e.Message;
			}
			isDone = true;
		}

		public void Dispose()
		{
			request.Dispose();
		}
	}

	public class WWWForm
	{
		private readonly List<string> fields = new List<string>();

		public void AddField(string fieldName, string value)
		{
			fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value));
		}

		public byte[] data { get { return Encoding.UTF8.GetBytes(string.Join("&", fields)); } }

		public Dictionary<string, string> headers
		{
			get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; }
		}
	}

	public static class Application
	{
		/// <summary>
		/// This is a writable static field, so tests can point it at a temp folder; in Unity it is
		/// a read-only property.
		/// </summary>
		public static string persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UnityGame");
	}

	public static class PlayerPrefs
	{
		private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

		private static Dictionary<string, string> Load()
		{
			if (!File.Exists(FilePath))
				return new Dictionary<string, string>();
			return File.ReadAllLines(FilePath).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
		}

		public static bool HasKey(string key)
		{
			return Load().ContainsKey(key);
		}

		public static void SetInt(string key, int value)
		{
			Dictionary<string, string> prefs = Load();
			prefs[key] = value.ToString();
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllLines(FilePath, prefs.Select(pair => pair.Key + "=" + pair.Value));
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.WriteLine("Warning: " + message);
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine("Error: " + message);
		}
	}

	public static class Resources
	{
		/// <summary>
		/// Does nothing in this stub; Unity's version unloads assets and returns an AsyncOperation.
		/// </summary>
		public static void UnloadUnusedAssets()
		{
		}
	}
}
