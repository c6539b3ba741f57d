/*
 * Extends the NAudio WaveOut player with a name and a LoopStream. It passes the looping and
 * next-file settings through to that stream and relays the stream's end-of-source event as
 * TrackLooped, with the player as sender. While no loop stream is assigned, those settings read as
 * off or null and writes are dropped.
 */
using NAudio.Wave;
using System;

namespace Hex_2048
{
    /// <summary>
    /// Listing IDisposable again re-implements the interface, so a using block or an IDisposable
    /// call reaches the new Dispose below. A call through a WaveOut-typed reference reaches only
    /// the base one.
    /// </summary>
    public class WaveOut_Mine : WaveOut, IDisposable
    {
        public event EventHandler TrackLooped;
        public string Name => _strName;
        private string _strName = "";
        private LoopStream _loopStream = null;

        /// <summary>
        /// FunctionCallback makes the driver report buffer completion through a callback function
        /// rather than through window messages.
        /// </summary>
        public WaveOut_Mine(string strName)
        : base(WaveCallbackInfo.FunctionCallback())
        {
            _strName = strName;
        }

        public bool EnableLooping
        {
            get => _loopStream != null && _loopStream.EnableLooping;
            set
            {
                if (_loopStream != null)
                {
                    _loopStream.EnableLooping = value;
                }
            }
        }

        public LoopStream loopStream
        {
            get => _loopStream;
            // Moves the handler from the old stream to the new one, so only the assigned stream
            // raises TrackLooped; the old stream is not disposed here.
            set
            {
                if (_loopStream != null)
                {
                    _loopStream.LoopReachedEnd -= OnLoopStreamReachedEnd;
                }

                _loopStream = value;

                if (_loopStream != null)
                {
                    _loopStream.LoopReachedEnd += OnLoopStreamReachedEnd;
                }
            }
        }

        public string wo_Next
        {
            get => _loopStream?.PendingNextFilePath;
            set
            {
                if (_loopStream != null)
                {
                    _loopStream.PendingNextFilePath = value;
                }
            }
        }

        private void OnLoopStreamReachedEnd(object sender, EventArgs e)
        {
            TrackLooped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops and disposes the device first, so the playback thread no longer reads, then unhooks
        /// and disposes the loop stream and clears outside handlers.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            if (_loopStream != null)
            {
                _loopStream.LoopReachedEnd -= OnLoopStreamReachedEnd;
                _loopStream.Dispose();
                _loopStream = null;
            }
            TrackLooped = null;
        }
    }
}
