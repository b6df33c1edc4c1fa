// Stand-in for WinRT's Windows.Media.Control (the system's media-session host) and the
// AsStreamForRead extension. With no NINJA_MEDIA setting there is no session. NINJA_MEDIA names
// tracks as "title|artist;title|artist": they make one current session, skip next/previous move
// between them and toggle flips playing/paused.
using System;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public class GlobalSystemMediaTransportControlsSessionManager
    {
        private static GlobalSystemMediaTransportControlsSession current;

        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            string tracks = Environment.GetEnvironmentVariable("NINJA_MEDIA");
            // The session is made once from NINJA_MEDIA and kept, so later changes to the variable
            // are not seen.
            if (current == null && !string.IsNullOrEmpty(tracks))
                current = new GlobalSystemMediaTransportControlsSession(tracks.Split(';'));
            return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());
        }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return current; }
    }

    public class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
    }

    public class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
        /// <summary>
        /// Always null here, while the WinRT property gives the playing app's thumbnail when it has
        /// one.
        /// </summary>
        public RandomAccessStreamReference Thumbnail { get { return null; } }
    }

    public class GlobalSystemMediaTransportControlsSession
    {
        private readonly string[] tracks;
        private int index;
        private bool playing = true;

        internal GlobalSystemMediaTransportControlsSession(string[] tracks) { this.tracks = tracks; }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            return new GlobalSystemMediaTransportControlsSessionPlaybackInfo
            {
                PlaybackStatus = playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                                         : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
            };
        }

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            string[] t = tracks[index].Split('|');
            return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties
            { Title = t[0], Artist = t.Length > 1 ? t[1] : "" });
        }

        /// <summary>
        /// These always succeed at once here, while WinRT asks the playing app, which can refuse.
        /// </summary>
        public Task<bool> TrySkipNextAsync() { index = (index + 1) % tracks.Length; return Task.FromResult(true); }
        public Task<bool> TrySkipPreviousAsync() { index = (index + tracks.Length - 1) % tracks.Length; return Task.FromResult(true); }
        public Task<bool> TryTogglePlayPauseAsync() { playing = !playing; return Task.FromResult(true); }
        public Task<bool> TryPauseAsync() { playing = false; return Task.FromResult(true); }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        System.IO.Stream Stream { get; }
    }

    public class RandomAccessStreamReference
    {
        /// <summary>
        /// Throws here, while the WinRT method opens the referenced stream.
        /// </summary>
        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() { throw new NotSupportedException(); }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IRandomAccessStreamWithContentType s) { return s.Stream; }
    }
}
