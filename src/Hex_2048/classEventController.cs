/*
 * Runs delayed callbacks on the WinForms UI thread. A ticket holds a due time in DateTime ticks;
 * setting that time puts the ticket into one static list shared by every controller, marks the
 * list for sorting and starts a 25 ms timer. That timer runs each due ticket in due order and then
 * re-sorts the list. A ticket can wait on a condition, repeat at a fixed interval or start a
 * follow-on ticket after it runs, and pausing moves every due time later by the paused span. A
 * second, 10 s timer rebuilds the main timer if it has stopped ticking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Hex_2048
{
    public class classEventController
    {
        /// <summary>
        /// Sorted by Ticks at the end of each timer run; the dispatch loop relies on this to stop
        /// at the first ticket not yet due.
        /// </summary>
        public static List<classEventTicket> lstTickets = new List<classEventTicket>();
        /// <summary>
        /// Shared by all controllers: each constructor or restart disposes the old timer and makes
        /// a new one.
        /// </summary>
        public static Timer timer = null;
        /// <summary>
        /// Stamped on each tick, paused or not; the watchdog compares it with the clock.
        /// </summary>
        static DateTime dt_LastTick = DateTime.Now;
        static Timer tmrTimer_RestartTimer = new Timer();
        static bool bolTicketsNeedReordering = false;

        /// <summary>
        /// DateTime ticks are 100 ns, so a 500 ms delay becomes 5,000,000 ticks.
        /// </summary>
        public const long lngTicksPerMilliSecond = 10000L;
        public delegate bool DelegateCondition();
        public delegate void Delegate_Method(object obj);

        public classEventController()
        {
            // Tickets made by this controller keep this reference and report every due-time change
            // to it.
            cMyRef = this;
            timer_Init();
            tmrTimer_RestartTimer.Interval = 10000;
            tmrTimer_RestartTimer.Tick += TmrTimer_RestartTimer_Tick;
            tmrTimer_RestartTimer.Enabled = true;
        }

        /// <summary>
        /// Ten seconds without a tick means the main timer has stopped, which includes the case
        /// where it switched itself off on an empty list, so a new one is created. With no tickets,
        /// the new timer runs once and switches itself off again.
        /// </summary>
        private void TmrTimer_RestartTimer_Tick(object sender, EventArgs e)
        {
            if (DateTime.Now.Subtract(dt_LastTick).TotalMilliseconds > 10000)
            {
                timer_Init();
            }
        }

        public void timer_Init()
        {
            if (timer != null)
            {
                timer.Enabled = false;
                timer.Dispose();
            }
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 25;
            timer.Tick += Timer_Tick;
            timer.Disposed += Timer_Disposed;
            timer.Enabled = true;
        }

        private void Timer_Disposed(object sender, EventArgs e)
        {
        }

        private classEventController cMyRef = null;

        object _tag = null;
        public object Tag { get { return _tag; } set { _tag = value; } }

        /// <summary>
        /// Without a condition, the delay also serves as the repeat interval if AutoRepeat is later
        /// turned on.
        /// </summary>
        public classEventTicket Ticket(string Name, long lngMilliseconds_Delay, EventHandler eventHandler)
        {
            return Init(Name, lngMilliseconds_Delay, eventHandler, null, lngMilliseconds_Delay);
        }

        public classEventTicket Ticket(string Name, long lngMilliseconds_Delay, EventHandler eventHandler, DelegateCondition condition, long lngMillisecondsCondition_RetryDelay)
        {
            return Init(Name, lngMilliseconds_Delay, eventHandler, condition, lngMillisecondsCondition_RetryDelay);
        }

        /// <summary>
        /// Setting Ticks schedules the ticket at once; the handler and condition are filled in
        /// right after, before the UI-thread timer can tick again. For example, a 200 ms delay with
        /// a 50 ms retry gives a due time of now plus 2,000,000 ticks and a retry step of 500,000
        /// ticks.
        /// </summary>
        private classEventTicket Init(string Name, long lngMilliseconds_Delay, EventHandler eventHandler, DelegateCondition condition, long lngMillisecondsCondition_RetryDelay)
        {
            // milliseconds times ratio ticks/milliseconds
            classEventTicket eventTicket = new classEventTicket(ref cMyRef, Name);
            eventTicket.Ticks = DateTime.Now.Ticks + (lngMilliseconds_Delay * lngTicksPerMilliSecond);
            eventTicket.eventHandler = eventHandler;
            eventTicket.Condition = condition;
            eventTicket.Ticks_ConditionTestDelay = lngMillisecondsCondition_RetryDelay * lngTicksPerMilliSecond;

            return eventTicket;
        }

        //----------------behind the scenes controller Properties and methods-------------------
        public classEventTicket cTicket
        {
            // Lets a running handler see which ticket is being handled; after the loop it still
            // holds the last ticket handled.
            get { return _cTicketBeingHandled; }
        }

        classEventTicket _cTicketBeingHandled = null;
        private classEventTicket cTicketBeingHandled
        {
            get { return _cTicketBeingHandled; }
            set
            {
                if (_cTicketBeingHandled != value) _cTicketBeingHandled = value;
            }
        }

        bool _bolPaused = false;
        DateTime dtTimePaused = DateTime.Now;
        /// <summary>
        /// When the pause ends, every ticket is moved later by the paused time so none fire at once
        /// for time lost. Setting the value it already has changes nothing.
        /// </summary>
        public bool Paused
        {
            get { return _bolPaused; }
            set
            {
                if (_bolPaused == value) return;
                _bolPaused = value;
                if (Paused) dtTimePaused = DateTime.Now;
                else Pause_Ended();
            }
        }

        /// <summary>
        /// Each addition goes through the Ticks setter, which re-flags sorting and re-enables the
        /// timer. For example, a 3 s pause adds 30,000,000 ticks to every due time.
        /// </summary>
        private void Pause_Ended()
        {
            DateTime dtNow = DateTime.Now;
            TimeSpan tsPauseTime = dtNow - dtTimePaused;
            for (int ii = 0; ii < lstTickets.Count; ii++)
            {
                classEventTicket eT = lstTickets[ii];
                eT.Ticks += tsPauseTime.Ticks;
            }
        }

        /// <summary>
        /// The timer is switched off while tickets run, so no further Tick arrives in between, and
        /// it is switched on again at the end only if tickets remain. While paused, the method
        /// returns early but the timer stays enabled and keeps stamping the last-tick time.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            dt_LastTick = DateTime.Now;
            if (Paused) return;
            Timer myTimer = (Timer)sender;
            myTimer.Enabled = false;

            try
            {

                // Taken once before the loop. A ticket rescheduled during the loop gets a later
                // DateTime.Now plus its delay, so it is never due again within the same run, even
                // with a zero delay.
                DateTime now = DateTime.Now;

                // handle the event
                // first get rid of duplicate events
                // next cycle through the event ticket list and handle
                // all events past scheduled.

                lstTickets = lstTickets.Distinct().ToList();

                // Distinct compares references, since tickets do not override Equals, so a ticket
                // listed twice runs once. Tickets added during the loop are appended unsorted and
                // are sorted only by ReorderTickets afterwards.
                while ((lstTickets.Count > 0) && (lstTickets[0].Ticks < now.Ticks))
                {
                    // the ticket is being handled
                    cTicketBeingHandled = lstTickets[0];
                    // Removed before running, so Valid is false during the handler unless the
                    // ticket gets rescheduled.
                    lstTickets.RemoveAt(0);
                    // A quit ticket is dropped here without running.
                    if (!cTicketBeingHandled.Quit)
                    {
                        // do still want this event to be handled 
                        cTicketBeingHandled.ExecuteEvent();
                    }

                    // Reschedule sets Ticks, which adds the ticket back to the list and marks it
                    // for reordering. A ticket back in the list (Valid) was put back by a false
                    // condition and did not run, so its next ticket waits.
                    if (cTicketBeingHandled.AutoRepeat && !cTicketBeingHandled.Quit) cTicketBeingHandled.Reschedule();
                    else if (cTicketBeingHandled.EventTicket_FSM_Next != null && !cTicketBeingHandled.Valid)
                    {
                        cTicketBeingHandled.EventTicket_FSM_Next.Reschedule();
                    }
                }
                ReorderTickets();
            }
            catch (Exception eX)
            {
                // An exception ends this run; tickets not yet reached stay in the list for the
                // next tick.
                System.Diagnostics.Debug.Print(eX.Message);
            }
            timer.Enabled = lstTickets.Count > 0;
        }

        /// <summary>
        /// OrderBy is stable, so tickets with equal due times keep their list order.
        /// </summary>
        private static void ReorderTickets()
        {
            if (!TicketsNeedReordering) return;

            // Remove null entries before OrderBy to avoid nulls during sorting
            lstTickets.RemoveAll(item => item == null);

            lstTickets = lstTickets.OrderBy(ticket => ticket.Ticks).ToList();
            TicketsNeedReordering = false;
        }

        public static bool TicketsNeedReordering
        {
            get
            {
                return bolTicketsNeedReordering;
            }
            set
            {
                bolTicketsNeedReordering = value;
            }
        }

        /// <summary>
        /// Every Ticks assignment lands here: the ticket is added if it is missing, sorting is
        /// deferred to the end of the next tick, and the timer is restarted if it had switched
        /// itself off.
        /// </summary>
        private void EventTicks_Changed(object sender, EventArgs e)
        {
            // sender is the ticket that has changed ticks
            // we must re-order our list now
            classEventTicket ticket = (classEventTicket)sender;
            if (!lstTickets.Contains(ticket))
            {
                lstTickets.Add(ticket);
            }
            TicketsNeedReordering = true;
            timer.Enabled = true;
        }

        public class classEventTicket
        {
            /// <summary>
            /// Shared counter that gives each ticket a sequential ptAddress, which becomes its name
            /// when none is passed.
            /// </summary>
            private static int intptAddress_Counter = 0;
            /// <summary>
            /// Ticket started after this one leaves the list without being rescheduled; it is
            /// rescheduled with its own retry delay.
            /// </summary>
            public classEventTicket EventTicket_FSM_Next
            {
                get { return _EventTicket_FSM_Next; }
                set { _EventTicket_FSM_Next = value; }
            }
            classEventTicket _EventTicket_FSM_Next = null;

            classEventController cEventController = null;

            EventHandler _eventHandler = null;
            public EventHandler eventHandler
            {
                get { return _eventHandler; }
                set { _eventHandler = value; }
            }

            /// <summary>
            /// True while the ticket waits in the shared list; false during and after its run
            /// unless it is rescheduled.
            /// </summary>
            public bool Valid
            {
                get { return classEventController.lstTickets.Contains(this); }
            }

            DelegateCondition _Condition = null;
            public DelegateCondition Condition
            {
                get { return _Condition; }
                set { _Condition = value; }
            }
            bool bolAutoRepeat = false;
            /// <summary>
            /// Turning it on reschedules the ticket right away. Turning it off sets Quit, so the
            /// pending entry is skipped when due and is not repeated.
            /// </summary>
            public bool AutoRepeat
            {
                get { return bolAutoRepeat; }
                set
                {
                    if (bolAutoRepeat != value)
                    {
                        bolAutoRepeat = value;
                        if (!bolAutoRepeat) Quit = true; else Reschedule();
                    }
                }
            }

            /// <summary>
            /// A false condition puts the ticket back after the retry delay without calling the
            /// handler. Exceptions from the handler are swallowed, so one failing callback does not
            /// stop the others.
            /// </summary>
            public void ExecuteEvent()
            {
                if (Quit) return;
                if (Condition != null)
                {
                    if (!Condition())
                    {
                        Reschedule();
                        return;
                    }
                }
                // handle the event
                try
                {
                    eventHandler.Invoke(this, new EventArgs());
                }
                catch (System.Exception) { }
            }

            /// <summary>
            /// The due time becomes now plus Ticks_ConditionTestDelay, which is both the retry and
            /// the repeat interval. Quit is cleared, so rescheduling revives a quit ticket.
            /// </summary>
            public void Reschedule()
            {
                Ticks = DateTime.Now.Ticks + Ticks_ConditionTestDelay;
                Quit = false;
            }

            string strName = "";
            public string Name
            {
                get { return strName; }
                set
                {
                    strName = value;
                }
            }
            int _intptAddress = intptAddress_Counter++;
            public int ptAddress
            {
                get { return _intptAddress; }
            }
            object _tag = null;
            public object Tag { get { return _tag; } set { _tag = value; } }

            bool bolQuit = false;
            /// <summary>
            /// A quit ticket stays in the list until it is due and is then removed without running.
            /// </summary>
            public bool Quit
            {
                get { return bolQuit; }
                set { bolQuit = value; }
            }
            bool bolDieAfterExecution = false;
            public bool DieAfterExecution
            {
                get { return bolDieAfterExecution; }
                set { bolDieAfterExecution = value; }
            }

            public void quit()
            {
                Quit = true;
            }
            long lngTicks = 0;
            /// <summary>
            /// Every assignment, even of the same value, notifies the controller, which adds the
            /// ticket to the list.
            /// </summary>
            public long Ticks
            {
                get { return lngTicks; }
                set
                {
                    lngTicks = value;
                    cEventController.EventTicks_Changed(this, new EventArgs());
                }
            }
            long lngTicks_ConditionTestDelay = 0;
            public long Ticks_ConditionTestDelay
            {
                get { return lngTicks_ConditionTestDelay; }
                set { lngTicks_ConditionTestDelay = value; }
            }
            /// <summary>
            /// Integer division truncates: 15,000 ticks read back as 1 ms.
            /// </summary>
            public long Milliseconds_ConditionTestDelay
            {
                get { return lngTicks_ConditionTestDelay / lngTicksPerMilliSecond; }
                set { lngTicks_ConditionTestDelay = lngTicksPerMilliSecond * value; }
            }

            /// <summary>
            /// The ref parameter is only read; the ticket keeps the controller so it can report
            /// due-time changes.
            /// </summary>
            public classEventTicket(ref classEventController cEventController, string Name)
            {
                this.cEventController = cEventController;
                this.Name = Name;
            }
            public classEventTicket(ref classEventController cEventController)
            {
                this.cEventController = cEventController;
                this.Name = ptAddress.ToString();
            }
        }
    }
}
