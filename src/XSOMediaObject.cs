/*
 * Holds one media item's title, artist, album, source application, album art and playback status
 * as settable strings.
 */
namespace XSOMediaManager
{
    class XSOMediaObject
    {
        public string title { get; set; }
        public string artist { get; set; }
        public string album { get; set; }
        public string applicationName { get; set; }
        public string albumArt { get; set; }
        public string playbackStatus { get; set; }
    }
}
