/*
 * Static delegate fields act as global event hooks that any code can attach handlers to and
 * invoke, covering data fetch, state changes, ad load, readiness, end, download progress and
 * completion.
 */
using UnityEngine;
using QuameTix.Component;

namespace QuameTix.Event
{
    public class VSEvent
    {
		public delegate void OnGetData();
        public delegate void StateChange(State state);
        public delegate void AdLoad();
        public delegate void AdReady();
        public delegate void AdEnd();
		public delegate void AdDownloaded(Ad ad, bool autoLoad);
		public delegate void AdDownloading(float progress);

        /// <summary>
        /// Each field stays null until a handler is attached, so invokers must check for null.
        /// </summary>
        public static OnGetData onGetData;
        public static AdDownloaded onDownloaded;
        public static AdDownloading onDownloading;
        public static StateChange onStateChange;
        public static AdLoad onLoad;
        public static AdEnd onEnd;
        public static AdReady onReady;
    }
}
