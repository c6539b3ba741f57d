/*
 * Wraps an NAudio wave stream so that playback continues past its end. Read keeps reading until
 * the request is filled, and at each end of the source it raises LoopReachedEnd, then switches to
 * a queued file, rewinds or stops. Format, length and position are forwarded to whichever source
 * is current, and a lock keeps Read and Dispose from overlapping.
 */
using NAudio.Wave;
using System;

namespace Hex_2048
{
    public class LoopStream : WaveStream
    {
        /// <summary>
        /// Replaced when a queued file is taken; this stream owns it and disposes it on a switch or
        /// in Dispose.
        /// </summary>
        private WaveStream _currentSource;
        private readonly object _lockObject = new object();

        /// <summary>
        /// Path of the file to play next; it is taken at the next end of the current source and
        /// then cleared, and it takes precedence over looping.
        /// </summary>
        public string PendingNextFilePath { get; set; } = null;
        public event EventHandler LoopReachedEnd;
        public bool EnableLooping { get; set; } = true;

        public LoopStream(WaveStream initialSource)
        {
            _currentSource = initialSource;
        }

        public override WaveFormat WaveFormat => _currentSource.WaveFormat;

        public override long Length => _currentSource.Length;

        public override long Position
        {
            get => _currentSource.Position;
            set => _currentSource.Position = value;
        }

        /// <summary>
        /// Returns fewer than count bytes only when the source holds no data or looping is off, and
        /// a return of 0 tells the player the stream has ended. LoopReachedEnd handlers run on the
        /// reading thread while the lock is held.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_lockObject)
            {
                int totalRead = 0;

                while (totalRead < count)
                {
                    int bytesRead = _currentSource.Read(buffer, offset + totalRead, count - totalRead);
                    if (bytesRead == 0)
                    {
                        // Signal that loop has reached end
                        LoopReachedEnd?.Invoke(this, EventArgs.Empty);

                        if (!string.IsNullOrEmpty(PendingNextFilePath))
                        {
                            // Switch to preloaded next track; it is opened first, so a file that
                            // cannot be opened leaves the current source in use.
                            WaveStream nextSource = new AudioFileReader(PendingNextFilePath);
                            _currentSource.Dispose();
                            _currentSource = nextSource;
                            PendingNextFilePath = null;
                        }
                        else if (EnableLooping)
                        {
                            // Reading zero bytes at position 0 means the source has no data, so
                            // rewinding would spin forever.
                            if (_currentSource.Position == 0)
                            {
                                break; // Avoid infinite loop on empty file
                            }
                            _currentSource.Position = 0; // fallback: loop current track
                        }
                        else
                        {
                            break; // stop here if no looping
                        }
                    }
                    // After a switch or a rewind bytesRead is 0, so the loop simply reads again
                    // from the new start.
                    totalRead += bytesRead;
                }

                return totalRead;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_lockObject)
                {
                    _currentSource?.Dispose();
                    _currentSource = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
