/*
 * Logs in with the two command-line arguments, prints the ads VSCore fetches, then downloads them
 * one at a time in list order and posts a track record with each finished ad's id. Each step is
 * started from a VSEvent callback: onGetData starts the first download, each onDownloaded starts
 * the next, and next counts how many downloads have been started.
 */
using System;
using QuameTix.Component;
using QuameTix.Core;
using QuameTix.Event;
using SimpleJSON;
using UnityEngine;

public class Game : MonoBehaviour
{
	private VSCore core;
	private int next;

	public static void Main(string[] args)
	{
		new Game().Start(args[0], args[1]);
	}

	private void Start(string user, string password)
	{
		core = new VSCore(this);
		VSEvent.onGetData = OnGetData;
		VSEvent.onDownloading = progress => Console.WriteLine("Downloading " + progress.ToString("P0"));
		VSEvent.onDownloaded = OnDownloaded;
		core.GetData(user, password);
	}

	private void OnGetData()
	{
		foreach (Ad ad in core.adDataList)
			Console.WriteLine("Ad " + ad.priority + ": " + ad.title + ", " + ad.duration + "s, " + ad.url);
		DownloadNext();
	}

	private void OnDownloaded(Ad ad, bool autoLoad)
	{
		Console.WriteLine("Saved " + Application.persistentDataPath + "/Data/" + ad.id);
		JSONClass track = new JSONClass();
		track["id"] = ad.id;
		core.Post(VSCore.PostType.Track, track.ToString());
		DownloadNext();
	}

	private void DownloadNext()
	{
		if (next < core.adDataList.Count)
			core.DownloadAd(core.adDataList[next++], false);
	}
}
