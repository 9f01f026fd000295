// Stand-in for the WindowsMediaController package and the Windows Runtime types, which need
// Windows. Each line on standard input changes a media session: Id|Status, or
// Id|Title|Artist|Album with an optional |ThumbnailPath. Other lines are skipped.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace WindowsMediaController
{
    public class MediaManager : IDisposable
    {
        public class MediaSession
        {
            public string Id { get; set; }
        }

        public event Action<MediaSession, GlobalSystemMediaTransportControlsSessionPlaybackInfo> OnAnyPlaybackStateChanged;
        public event Action<MediaSession, GlobalSystemMediaTransportControlsSessionMediaProperties> OnAnyMediaPropertyChanged;

        public void Start()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] fields = line.Split('|');
                    var session = new MediaSession { Id = fields[0] };
                    if (fields.Length == 2 && Enum.TryParse(fields[1], out GlobalSystemMediaTransportControlsSessionPlaybackStatus status))
                    {
                        OnAnyPlaybackStateChanged?.Invoke(session, new() { PlaybackStatus = status });
                    }
                    else if (fields.Length == 4 || fields.Length == 5)
                    {
                        OnAnyMediaPropertyChanged?.Invoke(session, new()
                        {
                            Title = fields[1],
                            Artist = fields[2],
                            AlbumTitle = fields[3],
                            Thumbnail = fields.Length == 5 ? new RandomAccessStreamReference(fields[4]) : null
                        });
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; set; }
    }

    public class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string AlbumTitle { get; set; }
        public IRandomAccessStreamReference Thumbnail { get; set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public interface IRandomAccessStreamWithContentType
    {
        ulong Size { get; }
        byte[] Bytes { get; }
    }

    // A thumbnail that is a file, read when it is opened.
    public class RandomAccessStreamReference : IRandomAccessStreamReference, IRandomAccessStreamWithContentType
    {
        private readonly string Path;

        public RandomAccessStreamReference(string path)
        {
            Path = path;
        }

        public byte[] Bytes { get; private set; }

        public ulong Size => (ulong)Bytes.Length;

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            Bytes = File.ReadAllBytes(Path);
            return Task.FromResult<IRandomAccessStreamWithContentType>(this);
        }
    }

    public class DataReader : IDisposable
    {
        private readonly IRandomAccessStreamWithContentType Stream;

        public DataReader(IRandomAccessStreamWithContentType stream)
        {
            Stream = stream;
        }

        public Task<uint> LoadAsync(uint count)
        {
            // Reports the smaller of count and Size without buffering anything, whereas the
            // Windows DataReader loads that many bytes from the stream; for example, count 100 on
            // a 40-byte thumbnail gives 40.
            return Task.FromResult(Math.Min(count, (uint)Stream.Size));
        }

        public void ReadBytes(byte[] value)
        {
            // This always copies from the first byte of the stream, whereas the Windows DataReader
            // reads onward from its current position, so repeated calls here return the same
            // leading bytes.
            Array.Copy(Stream.Bytes, value, value.Length);
        }

        public void Dispose()
        {
        }
    }
}
