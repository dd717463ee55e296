/*
 * Fetches a list of video ads from a web API, downloads their files to local storage and posts
 * tracking and install data back, all as coroutines run on one MonoBehaviour. GetData must come
 * first: it stores the credentials and the login body that the ad request and every later post
 * reuse, then starts the ad fetch. Parsed ads collect in adDataList, sorted by priority, and
 * VSEvent callbacks report fetched data, download progress and finished downloads. DownloadAd
 * saves one ad under the app's persistent Data folder, and downloadProgress doubles as the busy
 * flag.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using QuameTix.Event;
using QuameTix.Component;
using System;
using System.Text;
using System.IO;
using SimpleJSON;

namespace QuameTix.Core
{
    public class VSCore
    {
		private string      userName;
		private string      password;
       	private Dictionary<string,string> 	headers;
        private byte[]                    	rawData = null;
		
		private string      adAuthUrl   = "https://ads-api.example/api/ads";
		private string      trackUrl    = "https://ads-api.example/api/track"; 
		private string      appUrl      = "https://ads-api.example/api/app"; 
		public 	List<Ad>    adDataList  = new List<Ad>();
		
		private float       downloadProgress 	= 0.0f;
		private MonoBehaviour _mb;
        public bool transcodeAd = false;
        public bool isOnline = false;
        /////////////////////////////VSCORE Instance///////////////////////////////////
        private static VSCore _instance;
        public enum PostType{ Track, App}//track co nghia la id video, app la id app
        /// <summary>
        /// Only the first constructed object becomes the shared instance and keeps the
        /// MonoBehaviour; a later object logs an error and has no MonoBehaviour, so its
        /// coroutine-starting methods cannot run.
        /// </summary>
        public VSCore(MonoBehaviour monoBehaviour)
        {
            if (_instance == null)
            {
                _mb = monoBehaviour;
                _instance = this;
            }
            else
            {
                Debug.LogError("cannot contruct VSCore twice, please use ''VSCore.Instance''");
            }
        }
        
        public static VSCore Instance
        {
            get
            {
                return _instance;
            }
        }
		#region request to server
		/// <summary>
		/// Sends the app post only once per install: the PlayerPrefs key is set before posting, so
		/// a failed post is not retried on the next launch.
		/// </summary>
		private void GetAppData()
		{
			string keyInstall = "id_install";
			if(!PlayerPrefs.HasKey(keyInstall))
			{
				PlayerPrefs.SetInt(keyInstall, 1);
				
				// package the pojo into a serializable json object
				JSONClass postData= new JSONClass();
			    postData["app"] = "appName";
			    this.Post(VSCore.PostType.App,postData.ToString());
			}
		}
       	
		/// <summary>
		/// The credentials are kept in fields because PostData builds its Basic header from them
		/// too; posting before this call encodes empty values.
		/// </summary>
		public void GetData(string user_name,string user_password)
		{
			userName    = user_name;
			password    = user_password;
			WWWForm form = new WWWForm();
            form.AddField("request", "login");
            headers = form.headers;
            rawData = form.data;
            // Basic auth is the Base64 of "user:password", so "a" and "b" encode "a:b".
            headers["Authorization"] = "Basic " + System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName+":"+password));
			
			_mb.StartCoroutine(CreateAdData());
			GetAppData();
		}
		
		IEnumerator CreateAdData()
		{
			Debug.Log ("requesting ad to server");
            WWW www = new WWW(adAuthUrl, rawData, headers);
		    yield return www;
			Debug.Log(www.text);
			if (string.IsNullOrEmpty (www.error)) {
				// A reply that is not a JSON array yields null here and takes the warning branch,
				// though isOnline is already set.
				JSONArray  jsonArray = JSON.Parse(www.text).AsArray;
                isOnline = true;
				if(jsonArray != null)
				{
					CreateAds(jsonArray);
					
					if(VSEvent.onGetData != null)
						VSEvent.onGetData();
				}else{
					Debug.LogWarning("cannot get data from server");
				}	
			}else{
				Debug.LogError(www.error);
			}
		}
		
		/// <summary>
		/// Appends to adDataList rather than replacing it, so repeated fetches add further entries.
		/// </summary>
		void CreateAds(JSONArray data)
		{
           
            foreach (JSONNode node in data)
            {
                Ad ad = new Ad();
                ad.advertId = node["id"].Value;
                
                JSONNode jsonVideo = node["video"];
                ad.id = jsonVideo["id"].Value;
                ad.title = jsonVideo["title"].Value;
                // Only the first transcode is read; its thumbnail and duration are used whatever
                // transcodeAd says.
                JSONNode   transcode = jsonVideo["transcodes"].AsArray[0];

                ad.thumbnail    = transcode["thumbnail"].Value;
                ad.duration     = transcode["duration"].AsInt;
				ad.description  = node["description"].Value;
                ad.maxView      = 1;
                ad.allowSkip    = node["is_skip_allowed"].AsBool;
				ad.priority     = node["priority"].AsInt;
                // transcodeAd picks the transcode's path over the video's own url.
                ad.adType       = AdType.Downloaded;
                if (transcodeAd)
                {
                    ad.url = transcode["path"].Value;
                }
                else
                {
                    ad.url = jsonVideo["url"].Value;
                }

				string sTime = node["start_time_per_day"].Value;
				string eTime = node["end_time_per_day"].Value;
				
				// Daily times are set only when both fields are present; either one reading as the
				// text "null" leaves both unset.
				if(sTime != "null" && eTime != "null"){
					ad.startTime = DateTime.ParseExact(sTime, "HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);
					ad.endTime   = DateTime.ParseExact(eTime, "HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);
				}
				
                adDataList.Add(ad);
            }
			
			adDataList.Sort(ByPriority);
		}
		
		/// <summary>
		/// Ascending order, so an ad with priority 1 sorts before one with priority 5.
		/// </summary>
		int ByPriority(Ad x, Ad y)
		{
			return x.priority.CompareTo(y.priority);
		}

		#endregion
		#region download
       	
		public void DownloadAd(Ad ad, bool autoLoad)
		{
			_mb.StartCoroutine(Download(ad, autoLoad));
		}
		
		IEnumerator Download(Ad ad, bool autoLoad, int retries = 0)
		{
            if (IsDownloading)
            {
                Debug.Log("Download has been starting");
                yield return null;
            }
		    string linkDownload = ad.url.Trim();
		    bool   failed       = false;
            {
                WWW www = new WWW(linkDownload);
				// Progress is raised every frame while loading, but only below 1, so listeners
				// never get a full value from this loop.
				while(!www.isDone)
				{
					downloadProgress = www.progress;
					
					if(downloadProgress < 1 && VSEvent.onDownloading != null)
						VSEvent.onDownloading(downloadProgress);
					
					yield return new WaitForEndOfFrame();
					// update download value
				}
                yield return www;

                if (string.IsNullOrEmpty(www.error))
                {
                    var path = Application.persistentDataPath + "/Data";
                    if (!System.IO.Directory.Exists(path))
                        System.IO.Directory.CreateDirectory(path);

                    // The ad id from the server becomes the file name, so it is checked against
                    // the folder before writing.
                    var fileName = path + "/" + ad.id;

                    if (IsInsideFolder(path, fileName))
                    {
                        System.IO.File.WriteAllBytes(fileName, www.bytes);
                        Debug.LogWarning("Download success : " + fileName);
					
                        if(VSEvent.onDownloaded != null)
                            VSEvent.onDownloaded(ad, autoLoad);
                    }
                    else
                    {
                        Debug.LogError("Invalid ad id for download : " + ad.id);
                    }
                }
                else
                {
                    // Host resolution errors are not marked as failed and so are not retried.
                    if (!www.error.Contains("Could not resolve host")) failed = true;
                    Debug.Log(www.error);
                }
                // Resetting to 0 clears IsDownloading after every attempt, whether it succeeded or
                // not.
                downloadProgress = 0;
                www.Dispose();
            }
            Resources.UnloadUnusedAssets();
			
			// Each retry is a new coroutine with the count raised by one after a one-second wait,
			// so one ad gets at most four attempts.
			if(failed && retries < 3){
				Debug.LogWarning("Redownload ad");
				yield return new WaitForSeconds(1);
				_mb.StartCoroutine(Download(ad, autoLoad, retries + 1));
			}
		}

		/// <summary>
		/// The folder gets one trailing separator, so "/p/Data" becomes "/p/Data/": id "a" gives
		/// "/p/Data/a" and passes, "../x" resolves to "/p/x" and fails, and an empty id gives
		/// "/p/Data/", which fails the length test.
		/// </summary>
		private static bool IsInsideFolder(string folder, string filePath)
		{
			string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(filePath);
			return fullPath.Length > baseFull.Length && fullPath.StartsWith(baseFull, StringComparison.Ordinal);
		}

		public bool IsDownloading
		{
			get
			{
				// True only while a download attempt holds a progress above zero.
				return (downloadProgress > 0);
			}
		}
		
		#endregion
		
		
		#region Post data to server
		
		//============== POST DATA========
       	
		public void Post(VSCore.PostType postType,string data)
		{
			string url = "";
			switch(postType){
			case PostType.Track:
				url = trackUrl;
				break;
			case PostType.App:
				url = appUrl;
				break;
			}
			
			_mb.StartCoroutine(PostData(url, data));
		}


		/// <summary>
		/// The payload travels as Base64 of its UTF-8 bytes in the form field "body", with the same
		/// Basic header as the ad request; the reply is only logged.
		/// </summary>
		IEnumerator PostData(string url, string data)
		{
			Debug.Log("Postdata: " + data);
 			byte[] databyte = Encoding.UTF8.GetBytes(data);
			
			WWWForm form = new WWWForm();
           	form.AddField("body", Convert.ToBase64String(databyte));
            Dictionary<string,string> header = form.headers;
			
            byte[] rawData = form.data;
            header["Authorization"] = "Basic " + System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName+":"+password));
			
			WWW www = new WWW (url, rawData, header);
			yield return www;
			Debug.Log(www.text);
		}
		#endregion
    }
}
