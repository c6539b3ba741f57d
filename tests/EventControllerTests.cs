/*
 * Checks the ticket scheduler through its public calls, pumping Windows messages so the WinForms
 * timer can fire. The tests cover single runs, condition retries, auto-repeat, quitting, FSM
 * chaining, pausing and the watchdog that rebuilds the timer. The ticket list and timers are
 * static, so each test starts by clearing the list.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Hex_2048;
using Xunit;
using Ticket = Hex_2048.classEventController.classEventTicket;

public class EventControllerTests
{
    readonly classEventController ec = new classEventController();

    public EventControllerTests()
    {
        // lstTickets is static and outlives each test object; clearing it stops tickets left by
        // earlier tests from running in this one.
        classEventController.lstTickets.Clear();
    }

    /// <summary>Pumps messages, so the WinForms timers tick, until the time is up or bolDone holds.</summary>
    static void Pump(int intMilliseconds, Func<bool> bolDone = null)
    {
        var sw = Stopwatch.StartNew();
        // The WinForms timers tick only while messages are pumped, so each round calls DoEvents
        // and sleeps 5 ms. A null bolDone means the loop waits out the full time.
        while (sw.ElapsedMilliseconds < intMilliseconds && !(bolDone?.Invoke() ?? false))
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void J6_Ticket_RunsOnceAfterItsDelay()
    {
        int intRuns = 0;
        var sw = Stopwatch.StartNew();
        ec.Ticket("once", 150, (s, e) => { intRuns++; sw.Stop(); });
        Pump(3000, () => intRuns > 0);
        // Pumping 200 ms past the first run would catch a second run and make the count 2.
        Pump(200);
        Assert.Equal(1, intRuns);
        Assert.InRange(sw.ElapsedMilliseconds, 150, 1000);
    }

    [Fact]
    public void J6_FalseCondition_PutsTheTicketBack_UntilItHolds()
    {
        bool bolReady = false;
        int intRuns = 0;
        // While the condition is false the ticket is put back, retested after the fifth argument's
        // delay, and stays Valid.
        Ticket ticket = ec.Ticket("wait", 20, (s, e) => intRuns++, () => bolReady, 30);
        Pump(300);
        Assert.Equal(0, intRuns);
        Assert.True(ticket.Valid);

        bolReady = true;
        Pump(3000, () => intRuns > 0);
        Pump(100);
        Assert.Equal(1, intRuns);
        Assert.False(ticket.Valid);
    }

    [Fact]
    public void J6_AutoRepeat_RunsEveryDelay_UntilTurnedOffOrQuit()
    {
        int intRunsA = 0, intRunsB = 0;
        Ticket ticketA = ec.Ticket("a", 30, (s, e) => intRunsA++);
        Ticket ticketB = ec.Ticket("b", 30, (s, e) => intRunsB++);
        ticketA.AutoRepeat = true;
        ticketB.AutoRepeat = true;
        Pump(3000, () => intRunsA >= 3 && intRunsB >= 3);
        Assert.True(intRunsA >= 3 && intRunsB >= 3);

        // One ticket is stopped by turning AutoRepeat off and the other by quit(). The 100 ms pump
        // lets a run already due finish; after that neither count may grow.
        ticketA.AutoRepeat = false;
        ticketB.quit();
        Pump(100);
        int intStoppedA = intRunsA, intStoppedB = intRunsB;
        Pump(300);
        Assert.Equal(intStoppedA, intRunsA);
        Assert.Equal(intStoppedB, intRunsB);
    }

    [Fact]
    public void J6_FsmNext_IsScheduledWhenItsTicketHasRun_AndQuitTicketsAreSkipped()
    {
        var lstRuns = new System.Collections.Generic.List<string>();
        classEventController cRef = ec;
        // next is built but never passed to Ticket(), so it stays not Valid until first has run.
        var next = new Ticket(ref cRef, "next") { eventHandler = (s, e) => lstRuns.Add("next"), Milliseconds_ConditionTestDelay = 30 };
        bool bolReady = false;
        Ticket first = ec.Ticket("first", 30, (s, e) => lstRuns.Add("first"), () => bolReady, 30);
        first.EventTicket_FSM_Next = next;
        // This ticket is marked Quit before it is due, so it must never appear in lstRuns.
        ec.Ticket("skipped", 10, (s, e) => lstRuns.Add("skipped")).Quit = true;
        Assert.False(next.Valid);

        Pump(200);
        Assert.Empty(lstRuns);
        Assert.False(next.Valid);
        bolReady = true;
        Pump(3000, () => lstRuns.Count == 2);
        Pump(100);
        Assert.Equal(new[] { "first", "next" }, lstRuns);
    }

    [Fact]
    public void J7_Pause_HoldsTickets_AndMovesThemLaterByThePause()
    {
        int intRuns = 0;
        Ticket ticket = ec.Ticket("held", 100, (s, e) => intRuns++);
        long lngDue = ticket.Ticks;
        Thread.Sleep(50);
        // Unpausing while not paused must leave the due time as it was.
        ec.Paused = false;
        Assert.Equal(lngDue, ticket.Ticks);
        ec.Paused = true;
        Thread.Sleep(50);
        // The second pause must not restart the pause clock. From the first pause to the unpause
        // is 50 + 300 = 350 ms, the lower bound, which a restarted clock of about 300 ms would
        // miss.
        ec.Paused = true;
        Pump(300);
        Assert.Equal(0, intRuns);

        ec.Paused = false;
        Assert.InRange(ticket.Ticks - lngDue, 350 * classEventController.lngTicksPerMilliSecond, 2000 * classEventController.lngTicksPerMilliSecond);
        Pump(3000, () => intRuns > 0);
        Assert.Equal(1, intRuns);
    }

    [Fact]
    public void J8_Watchdog_RebuildsTheTimer_WhenNoTickHasComeForTenSeconds()
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        Pump(100);
        System.Windows.Forms.Timer timer = classEventController.timer;
        var tmrWatchdog = (System.Windows.Forms.Timer)typeof(classEventController).GetField("tmrTimer_RestartTimer", Static).GetValue(null);
        // Backdating the last tick by 11 seconds and cutting the watchdog interval to 20 ms makes
        // the watchdog fire during the pump. The finally restores 10000 ms, because this static
        // timer is shared with the other tests.
        typeof(classEventController).GetField("dt_LastTick", Static).SetValue(null, DateTime.Now.AddSeconds(-11));
        tmrWatchdog.Interval = 20;
        try
        {
            Pump(1000, () => classEventController.timer != timer);
        }
        finally
        {
            tmrWatchdog.Interval = 10000;
        }
        Assert.NotSame(timer, classEventController.timer);
        Assert.True(classEventController.timer.Enabled);
    }
}
