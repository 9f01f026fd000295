/*
 * Pushes the system's current media session (title, artist, album, source app, playback status and
 * base64 album art) to a local WebSocket server as a JSON command. Main connects the socket and
 * hooks media events that fill the shared CurrentMedia object and call SendXSOMessage. It then
 * blocks on an exit event. That event is set by Ctrl+C or, unless -editor is passed, by a
 * background thread after an XSOverlay process is found and exits. Clearing LastMediaUpdate forces
 * the next send through the duplicate check.
 */
using Websocket.Client;
using System;
using System.Linq;
using System.Threading;
using WindowsMediaController;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Windows.Storage.Streams;

namespace XSOMediaManager
{
    class Program
    {
        private static MediaManager mediaManager;
        private static Thread PollThread;

        private static Process XSOMainApplication;
        private static XSOMediaObject CurrentMedia;

        private static WebsocketClient Socket;
        private static int WebsocketPort;

        private static string LastMediaUpdate;

        static async Task Main(string[] args)
        {
            // With no arguments the port is 42070; otherwise the first argument must parse as an
            // integer, or Int32.Parse throws.
            WebsocketPort = (args.Length == 0) ? 42070 : Int32.Parse(args[0]);
            var exitEvent = new ManualResetEvent(false);
            var url = new Uri($"ws://localhost:{WebsocketPort}/?client=XSOverlayMediaManager");

            Console.CancelKeyPress += (s, e) =>
            {
                // Cancelling the default termination lets Main continue past WaitOne and dispose
                // the media manager.
                e.Cancel = true;
                exitEvent.Set();
            };

            using (Socket = new WebsocketClient(url))
            {
                mediaManager = new MediaManager();
                CurrentMedia = new XSOMediaObject();

                Socket.ReconnectTimeout = TimeSpan.FromHours(2);
                Socket.Start();

                mediaManager.OnAnyPlaybackStateChanged += MediaManager_OnAnyPlaybackStateChanged;
                mediaManager.OnAnyMediaPropertyChanged += MediaManager_OnAnyMediaPropertyChanged;
                mediaManager.Start();

                // Nulling the last payload makes the current state resend to the freshly connected
                // server.
                Socket.ReconnectionHappened.Subscribe(e => { LastMediaUpdate = null; SendXSOMessage(); });
                Socket.MessageReceived.Subscribe(msg =>
                {
                    if (msg.Text == "forcePushUpdate")
                    {
                        LastMediaUpdate = null;
                        SendXSOMessage();
                    }
                });

                if (!args.Contains("-editor"))
                {
                    // Being a background thread, it does not keep the process alive once Main
                    // returns.
                    PollThread = new Thread(() => { XSOProcessThread(exitEvent); }) { IsBackground = true };
                    PollThread.Start();
                }

                exitEvent.WaitOne();

                mediaManager.Dispose();
                System.Windows.Forms.Application.Exit();
            }
        }

        private static void XSOProcessThread(ManualResetEvent exitEvent)
        {
            // Polls every 100 ms until a process named XSOverlay appears; it keeps polling if none
            // ever starts.
            while(XSOMainApplication == null)
            {
                XSOMainApplication = Process.GetProcessesByName("XSOverlay").FirstOrDefault();
                Thread.Sleep(100);
            }

            while (!XSOMainApplication.HasExited) Thread.Sleep(100);
            exitEvent.Set();
        }

        private static void MediaManager_OnAnyPlaybackStateChanged(MediaManager.MediaSession sender, Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackInfo args)
        {
            // Stores the enum's name as text, for example "Playing".
            CurrentMedia.playbackStatus = $"{args.PlaybackStatus}";
            SendXSOMessage();
        }

        private static void MediaManager_OnAnyMediaPropertyChanged(MediaManager.MediaSession sender, Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties args)
        {
            CurrentMedia.title = args.Title;
            CurrentMedia.artist = args.Artist;
            CurrentMedia.album = args.AlbumTitle;
            CurrentMedia.applicationName = sender.Id;
            Console.WriteLine(args.Title);

            // The thumbnail is read synchronously inside the event handler; a null thumbnail
            // leaves albumArt null.
            CurrentMedia.albumArt = GetThumbnail(args.Thumbnail);
            SendXSOMessage();
        }

        private static string GetThumbnail(IRandomAccessStreamReference Thumbnail)
        {
            if (Thumbnail == null) return default;

            IRandomAccessStreamWithContentType Stream = Thumbnail.OpenReadAsync().GetAwaiter().GetResult();
            // The buffer covers the whole stream, which is then loaded in one call using the same
            // size cast to uint.
            byte[] Buffer = new byte[Stream.Size];
            using (DataReader Reader = new DataReader(Stream))
            {
                Reader.LoadAsync((uint)Stream.Size).GetAwaiter().GetResult();
                Reader.ReadBytes(Buffer);
            }

            return BytesToB64(Buffer);
        }

        private static string BytesToB64(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Synchronized locks on the type, so concurrent event callbacks cannot interleave the
        /// compare and update of LastMediaUpdate.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void SendXSOMessage()
        {
            XSOMessage Message = new XSOMessage();
            Message.sender = "XSOverlayMediaManager";
            Message.target = "xsoverlay";
            Message.command = "UpdateMediaPlayerInformation";
            Message.jsonData = JsonSerializer.Serialize(CurrentMedia);

            // Returning before LastMediaUpdate is set means the same payload is still sent on a
            // later call once the socket runs.
            if (!Socket.IsRunning) return;
            string NewMediaUpdate = JsonSerializer.Serialize(Message);

            // Identical payloads are not resent, except after a forcePushUpdate or reconnect.
            if (LastMediaUpdate != NewMediaUpdate)
            {
                // The send runs on the thread pool, and LastMediaUpdate is recorded right away,
                // whatever that send's outcome.
                Task.Run(() =>
                {
                    Socket.Send(NewMediaUpdate);
                });

                LastMediaUpdate = NewMediaUpdate;
            }
        }
    }
}
