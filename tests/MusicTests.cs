/*
 * Checks that LoopStream wraps a wave source and restarts it at the end, raising LoopReachedEnd,
 * or switches once to a queued file. It also checks that WaveOut_Mine plays that loop through to a
 * stop. The expected bytes come from small wav files written here and decoded by AudioFileReader.
 * The device test reads the played bytes back from a file named by an environment variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Hex_2048;
using NAudio.Wave;
using Xunit;

public class MusicTests : IDisposable
{
    readonly string strDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public MusicTests()
    {
        Directory.CreateDirectory(strDirectory);
    }

    public void Dispose()
    {
        Directory.Delete(strDirectory, true);
    }

    /// <summary>Writes a mono 16-bit wav of intSamples samples, each sample a step of intStep.</summary>
    string Wav(string strName, int intSamples, short intStep)
    {
        string strFile = Path.Combine(strDirectory, strName);
        using (var writer = new WaveFileWriter(strFile, new WaveFormat(8000, 16, 1)))
        {
            // Each sample is ii·intStep, wrapped to a short and scaled into -1..1, so a step of 7
            // climbs 0, 7, 14, and so on. The negative step keeps b's bytes unlike a's.
            for (int ii = 0; ii < intSamples; ii++) writer.WriteSample((short)(ii * intStep) / 32768f);
        }
        return strFile;
    }

    static byte[] Decoded(string strFile)
    {
        // Decoding through AudioFileReader gives the same format LoopStream yields when it wraps
        // that reader.
        using (var reader = new AudioFileReader(strFile))
        {
            var ms = new MemoryStream();
            reader.CopyTo(ms);
            return ms.ToArray();
        }
    }

    static byte[] Read(WaveStream stream, int intCount)
    {
        var buffer = new byte[intCount];
        int intRead = stream.Read(buffer, 0, intCount);
        return buffer.Take(intRead).ToArray();
    }

    [Fact]
    public void J9_Read_AcrossTheEnd_GoesOnFromTheStart_AndRaisesLoopReachedEnd()
    {
        byte[] track = Enumerable.Range(1, 10).Select(ii => (byte)ii).ToArray();
        var loop = new LoopStream(new RawSourceWaveStream(new MemoryStream(track), new WaveFormat(8000, 8, 1)));
        int intEnds = 0;
        loop.LoopReachedEnd += (s, e) => intEnds++;

        // The 10-byte track read 25 bytes at a time gives 10 + 10 + 5 bytes and passes the end
        // twice. With looping off, the next read returns only the 5 bytes left.
        Assert.Equal(track.Concat(track).Concat(track.Take(5)), Read(loop, 25));
        Assert.Equal(2, intEnds);

        loop.EnableLooping = false;
        Assert.Equal(track.Skip(5), Read(loop, 25));
    }

    [Fact]
    public void J9_EmptySource_EndsTheRead()
    {
        var loop = new LoopStream(new RawSourceWaveStream(new MemoryStream(new byte[0]), new WaveFormat(8000, 8, 1)));
        Assert.Empty(Read(loop, 16));
    }

    [Fact]
    public void J10_PendingNextFile_IsPlayedFromTheEndOn_OnceInPlaceOfLooping()
    {
        string strA = Wav("a.wav", 100, 7), strB = Wav("b.wav", 60, -11);
        byte[] a = Decoded(strA), b = Decoded(strB);
        var loop = new LoopStream(new AudioFileReader(strA));
        loop.PendingNextFilePath = strB;

        // Reading a, then b, then 8 more bytes shows that b plays once where a would have looped,
        // and then loops itself.
        Assert.Equal(a.Concat(b).Concat(b.Take(8)), Read(loop, a.Length + b.Length + 8));
        Assert.Null(loop.PendingNextFilePath);
    }

    [Fact]
    public void J11_WaveOutMine_PlaysTheLoop_ThenTheNextFile_AndStopsAtTheEnd()
    {
        string strOut = Path.Combine(strDirectory, "device.raw");
        // The played bytes are written to this file and compared below.
        Environment.SetEnvironmentVariable("WINMM_STUB_OUT", strOut);
        string strA = Wav("a.wav", 400, 7), strB = Wav("b.wav", 2400, -3);
        byte[] a = Decoded(strA), b = Decoded(strB);
        var wo = new WaveOut_Mine("music");
        wo.loopStream = new LoopStream(new AudioFileReader(strA));
        int intLooped = 0;
        var evtStopped = new ManualResetEventSlim();
        wo.TrackLooped += (s, e) => Interlocked.Increment(ref intLooped);
        wo.PlaybackStopped += (s, e) => evtStopped.Set();
        try
        {
            wo.Init(wo.loopStream);
            wo.Play();
            Assert.True(SpinWait.SpinUntil(() => intLooped >= 3, 5000));

            wo.wo_Next = strB;
            // wo_Next going back to null shows the next file was taken. Turning looping off then
            // lets playback stop at b's end.
            Assert.True(SpinWait.SpinUntil(() => wo.wo_Next == null, 5000));
            wo.EnableLooping = false;
            Assert.True(evtStopped.Wait(5000));
        }
        finally
        {
            wo.Dispose();
            Environment.SetEnvironmentVariable("WINMM_STUB_OUT", null);
        }
        Assert.Null(wo.loopStream);

        byte[] played = File.ReadAllBytes(strOut);
        int intAt = 0;
        while (played.Skip(intAt).Take(a.Length).SequenceEqual(a)) intAt += a.Length;
        Assert.True(intAt >= 3 * a.Length);
        Assert.Equal(b, played.Skip(intAt).Take(b.Length));
    }
}
