using System;
using System.Windows.Forms;
using CodeUpdates;
using Hex_2048;
using NAudio.Wave;

namespace Example
{
    /// <summary>
    /// The start: does the host program's part and no more. Plays the given wav looped, with the
    /// second one queued as the next track, opens the debug window and, from a ticket, the journal;
    /// runs until the journal closes (Escape saves it).
    /// Usage: Example.exe [loop.wav [next.wav]]
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            classEventController cEventController = new classEventController();
            WaveOut_Mine wo = null;
            if (args.Length > 0)
            {
                wo = new WaveOut_Mine("music");
                wo.loopStream = new LoopStream(new AudioFileReader(args[0]));
                wo.TrackLooped += (sender, e) => Console.WriteLine(wo.Name + " looped");
                wo.Init(wo.loopStream);
                if (args.Length > 1) wo.wo_Next = args[1];
                wo.Play();
            }

            new formDebug_ExcitementLevel();
            formDebug_ExcitementLevel.instance.Show();

            cEventController.Ticket("journal", 100, (sender, e) =>
            {
                formCodeUpdateJournal.instance.FormClosed += (senderJournal, eJournal) => Application.ExitThread();
                formCodeUpdateJournal.instance.Show();
            });
            Application.Run();

            if (wo != null) wo.Dispose();
        }
    }
}
