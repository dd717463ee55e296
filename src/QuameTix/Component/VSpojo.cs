/*
 * A serializable ad record holds identity, display text, media location, timing window, play
 * limits and delivery kind, alongside enums for the app's current state and for how an ad is
 * delivered.
 */
using UnityEngine;
using System;
using QuameTix.Event;
using QuameTix.Core;

namespace QuameTix.Component
{
    /// <summary>
    /// Serializable lets Unity's serializer store and show instances of this class.
    /// </summary>
    [Serializable]
    public class Ad
    {
		public string       advertId;
		public string       id;
        public string       title;
        public string       url; //<== source
		public string       thumbnail;
		public int          duration;
		public string       description;
		public bool         isReady = true;
		public bool			allowSkip;
		public int          maxView=99999;
		public int			priority;
		public DateTime		startTime;
		public DateTime		endTime;
		public int      numberPlay;
		public AdType   adType;
		
        public Ad()
        {
            isReady = false;

        }
	}

    public enum State
    {
        Game,
        Ad,
        Request
    }

    public enum AdType
    {
        Offline,
        Streaming,
        Downloaded
    }
}
