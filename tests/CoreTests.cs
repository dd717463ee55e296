/*
 * Runs VSCore against the local ad server and checks the ads it reads, the files it saves and the
 * lines it prints. The static constructor sets up one server, one proxy route, one temp data
 * folder and one captured console, and all tests share them along with a single VSCore.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using QuameTix.Component;
using QuameTix.Core;
using QuameTix.Event;
using UnityEngine;
using Xunit;

public class CoreTests
{
	static readonly StringWriter log = new StringWriter();
	static readonly VSCore core;

	static CoreTests()
	{
		// Port 0 lets the system choose a free port, which is released at once for the server. The
		// server also listens on port + 1, which is taken to be free as well.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		AdServer.Server.Start(Path.Combine(AppContext.BaseDirectory, "ads"), port, "user:secret");
		HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		// Server threads print while tests run, hence the synchronized writer. Errors go to the
		// same writer, so Lines also sees the "Error:" lines.
		Console.SetOut(TextWriter.Synchronized(log));
		Console.SetError(Console.Out);
		core = new VSCore(new MonoBehaviour());
	}

	static int Lines(string line)
	{
		return log.ToString().Split(Environment.NewLine).Count(l => l == line);
	}

	[Fact]
	public void GetDataReadsTheAdsAndPostsTheInstallOnce()
	{
		int raised = 0;
		VSEvent.onGetData = () => raised++;
		core.adDataList.Clear();
		core.GetData("user", "secret");

		Assert.Equal(1, raised);
		Assert.True(core.isOnline);
		Assert.Equal(new[] { "Racer", "Lemonade" }, core.adDataList.Select(ad => ad.title));
		Ad first = core.adDataList[0], second = core.adDataList[1];
		Assert.Equal("https://ads-api.example/video-1.mp4", first.url);
		Assert.Equal("https://ads-api.example/video-1.png", first.thumbnail);
		Assert.Equal(30, first.duration);
		Assert.False(first.allowSkip);
		Assert.Equal(default(DateTime), first.startTime);
		Assert.True(second.allowSkip);
		Assert.Equal(new TimeSpan(8, 0, 0), second.startTime.TimeOfDay);
		Assert.Equal(new TimeSpan(22, 30, 0), second.endTime.TimeOfDay);

		core.GetData("user", "secret");
		Assert.Equal(2, raised);
		// The log is shared with PostSendsTheTrackData, which also calls GetData. A count of 1
		// therefore means the install is posted once per process, whatever order the tests run in.
		Assert.Equal(1, Lines("/api/app: {\"app\":\"appName\"}"));

		core.GetData("user", "wrong");
		Assert.Equal(2, raised);
		Assert.Equal(1, Lines("Error: 401 Unauthorized"));
	}

	[Fact]
	public void DownloadAdSavesTheFileInsideData()
	{
		Ad downloaded = null;
		VSEvent.onDownloaded = (ad, autoLoad) => downloaded = autoLoad ? ad : null;
		// The spaces around the url test that it still downloads. The ../x id below tests that no
		// file is written outside Data.
		Ad list = new Ad { id = "list", url = " https://ads-api.example/ads.json " };
		core.DownloadAd(list, true);

		Assert.Same(list, downloaded);
		Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ads", "ads.json")), File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "Data", "list")));
		Assert.False(core.IsDownloading);

		downloaded = null;
		core.DownloadAd(new Ad { id = "../x", url = list.url }, true);
		Assert.Null(downloaded);
		Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "x")));

		core.DownloadAd(new Ad { id = "missing", url = "https://ads-api.example/missing.mp4" }, true);
		Assert.Null(downloaded);
		Assert.Equal(3, Lines("Warning: Redownload ad"));
		Assert.False(core.IsDownloading);
	}

	[Fact]
	public void PostSendsTheTrackData()
	{
		core.GetData("user", "secret");
		core.Post(VSCore.PostType.Track, "{\"id\":\"vidéo-1\"}");

		Assert.Equal(1, Lines("/api/track: {\"id\":\"vidéo-1\"}"));
	}
}
