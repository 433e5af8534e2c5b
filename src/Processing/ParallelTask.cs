/*
 * Tracks long-running work so the console and UI can show and cancel it. Workers drive a mutable
 * ParallelTask from Queued through Running to Completed, Failed or Cancelled; once finished, the
 * state-changing calls return early. Each task guards its fields with its own lock, except the
 * unit counter, which is updated with Interlocked. Readers only see immutable ParallelTaskInfo
 * snapshots. ParallelTaskManager hands out IDs, holds the tasks, trims old finished ones, echoes
 * lifecycle lines and raises TaskChanged. TaskConsoleCommands turns "tasks" and "task" commands
 * into display lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace GURU2.Processing
{
    /// <summary>
    /// Numeric ErrorStatus values carried by a ParallelTask. Zero means no error.
    /// </summary>
    public static class ParallelTaskError
    {
        public const int None = 0;
        public const int Exception = 1;
        public const int InvalidInput = 2;
        public const int Cancelled = 3;
        public const int DependencyFailed = 4;

        /// <summary>
        /// Codes outside the named ones fall back to a generic form, for example 7 gives "error 7".
        /// </summary>
        public static string Describe(int ErrorStatus)
        {
            switch (ErrorStatus)
            {
                case None: return "none";
                case Exception: return "exception";
                case InvalidInput: return "invalid input";
                case Cancelled: return "cancelled";
                case DependencyFailed: return "dependency failed";
                default: return "error " + ErrorStatus.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Immutable point-in-time view of a task, handed to console commands and events.
    /// ParallelTask itself is mutable and worker-owned; consumers only ever see snapshots.
    /// </summary>
    public sealed class ParallelTaskInfo
    {
        public readonly int ID;
        public readonly string Name;
        public readonly string CurrentOperation;
        public readonly int TotalUnits;
        public readonly int UnitsComplete;
        public readonly int ErrorStatus;
        public readonly string ErrorMessage;
        public readonly ParallelTaskState State;
        public readonly DateTime CreatedUtc;
        /// <summary>
        /// DateTime.MinValue here and in FinishedUtc means the task has not reached that point yet.
        /// </summary>
        public readonly DateTime StartedUtc;
        public readonly DateTime FinishedUtc;
        public readonly bool CancellationRequested;

        internal ParallelTaskInfo(int ID, string Name, string CurrentOperation, int TotalUnits, int UnitsComplete,
            int ErrorStatus, string ErrorMessage, ParallelTaskState State,
            DateTime CreatedUtc, DateTime StartedUtc, DateTime FinishedUtc, bool CancellationRequested)
        {
            this.ID = ID;
            this.Name = Name;
            this.CurrentOperation = CurrentOperation;
            this.TotalUnits = TotalUnits;
            this.UnitsComplete = UnitsComplete;
            this.ErrorStatus = ErrorStatus;
            this.ErrorMessage = ErrorMessage;
            this.State = State;
            this.CreatedUtc = CreatedUtc;
            this.StartedUtc = StartedUtc;
            this.FinishedUtc = FinishedUtc;
            this.CancellationRequested = CancellationRequested;
        }

        public bool IsFinished { get { return State == ParallelTaskState.Completed || State == ParallelTaskState.Failed || State == ParallelTaskState.Cancelled; } }

        /// <summary>UnitsComplete / TotalUnits clamped to [0,1]; NaN when the task declared no units.</summary>
        public double Fraction { get { return TotalUnits <= 0 ? double.NaN : Math.Max(0, Math.Min(1, (double)UnitsComplete / TotalUnits)); } }

        /// <summary>
        /// A task that has not started reports zero; a running task is measured to the current
        /// time. For example, started at 10:00:00 and read at 10:01:30, it gives 1:30.
        /// </summary>
        public TimeSpan Elapsed { get { return StartedUtc == DateTime.MinValue ? TimeSpan.Zero : (FinishedUtc != DateTime.MinValue ? FinishedUtc : DateTime.UtcNow) - StartedUtc; } }

        /// <summary>One-line summary for console listings.</summary>
        public string ToSummaryLine()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            // Fixed pad widths (ID 4, state 10, percent 3) keep summary lines in columns when
            // listed together.
            sb.Append("#").Append(ID.ToString(ci).PadRight(4));
            sb.Append(State.ToString().PadRight(10));
            if (TotalUnits > 0)
            {
                // Percent is rounded to a whole number: 37 of 120 is 30.83%, shown as " 31%".
                sb.Append((Fraction * 100).ToString("0", ci).PadLeft(3)).Append("%  ");
                sb.Append(UnitsComplete.ToString("N0", ci)).Append("/").Append(TotalUnits.ToString("N0", ci)).Append("  ");
            }
            else
            {
                sb.Append("  -   ");
            }
            sb.Append("[").Append(FormatElapsed(Elapsed)).Append("]  ");
            sb.Append(Name);
            if (!string.IsNullOrEmpty(CurrentOperation)) sb.Append(": ").Append(CurrentOperation);
            // A recorded error takes precedence; the cancel-requested marker appears only while
            // the task is still unfinished.
            if (ErrorStatus != ParallelTaskError.None)
                sb.Append("  {").Append(ParallelTaskError.Describe(ErrorStatus)).Append(": ").Append(ErrorMessage).Append("}");
            else if (CancellationRequested && !IsFinished)
                sb.Append("  {cancel requested}");
            return sb.ToString();
        }

        /// <summary>Multi-line detail block for the "task &lt;id&gt;" console command.</summary>
        public List<string> ToDetailLines()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            List<string> L = new List<string>();
            L.Add("Task #" + ID.ToString(ci) + ": " + Name);
            L.Add("  State:      " + State + (CancellationRequested && !IsFinished ? " (cancel requested)" : ""));
            L.Add("  Operation:  " + (string.IsNullOrEmpty(CurrentOperation) ? "-" : CurrentOperation));
            L.Add("  Units:      " + UnitsComplete.ToString("N0", ci) + " of " + TotalUnits.ToString("N0", ci) +
                  (TotalUnits > 0 ? " (" + (Fraction * 100).ToString("0.0", ci) + "%)" : ""));
            L.Add("  Error:      " + ErrorStatus.ToString(ci) + " (" + ParallelTaskError.Describe(ErrorStatus) + ")" +
                  (string.IsNullOrEmpty(ErrorMessage) ? "" : " " + ErrorMessage));
            L.Add("  Created:    " + CreatedUtc.ToString("yyyy-MM-dd HH:mm:ss", ci) + " UTC");
            L.Add("  Started:    " + (StartedUtc == DateTime.MinValue ? "-" : StartedUtc.ToString("yyyy-MM-dd HH:mm:ss", ci) + " UTC"));
            L.Add("  Finished:   " + (FinishedUtc == DateTime.MinValue ? "-" : FinishedUtc.ToString("yyyy-MM-dd HH:mm:ss", ci) + " UTC"));
            L.Add("  Elapsed:    " + FormatElapsed(Elapsed));
            return L;
        }

        public override string ToString() { return ToSummaryLine(); }

        /// <summary>
        /// Hours appear only from one hour up, with days folded into hours: 3725 s gives "1:02:05",
        /// 65 s gives "1:05", 26 h gives "26:00:00".
        /// </summary>
        internal static string FormatElapsed(TimeSpan t)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (t.TotalHours >= 1) return ((int)t.TotalHours).ToString(ci) + ":" + t.Minutes.ToString("00", ci) + ":" + t.Seconds.ToString("00", ci);
            return t.Minutes.ToString(ci) + ":" + t.Seconds.ToString("00", ci);
        }
    }

    /// <summary>
    /// A long-running task, driven by worker code through Start()/Complete()/Fail() and unit counts,
    /// which hands out snapshots for display. Nothing a caller does to a snapshot can change the task.
    /// </summary>
    public sealed class ParallelTask
    {
        public readonly int ID;
        public readonly string Name;
        /// <summary>
        /// Guards every mutable field except unitsComplete, which is changed with Interlocked so
        /// progress can be counted without taking the lock.
        /// </summary>
        private readonly object Sync = new object();

        private readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        private int totalUnits;
        private int unitsComplete;
        private string currentOperation = "";
        private int errorStatus = ParallelTaskError.None;
        private string errorMessage = "";
        private ParallelTaskState state = ParallelTaskState.Queued;
        private readonly DateTime createdUtc = DateTime.UtcNow;
        private DateTime startedUtc = DateTime.MinValue;
        private DateTime finishedUtc = DateTime.MinValue;

        /// <summary>
        /// Tasks are created only by ParallelTaskManager; negative unit counts become 0 and an
        /// empty name is replaced.
        /// </summary>
        internal ParallelTask(int ID, string Name, int TotalUnits)
        {
            this.ID = ID;
            this.Name = string.IsNullOrEmpty(Name) ? "Unnamed task" : Name;
            this.totalUnits = Math.Max(0, TotalUnits);
        }

        /// <summary>
        /// Ignored when the task is already running or finished, so a second Start cannot reset
        /// startedUtc. The default TotalUnits of -1 keeps the existing count; any value of 0 or
        /// more replaces it and zeroes progress. Echo and OnTaskChanged run after the lock is
        /// released, and each takes a fresh snapshot.
        /// </summary>
        public void Start(string Operation = null, int TotalUnits = -1)
        {
            lock (Sync)
            {
                if (IsFinishedUnsafe() || state == ParallelTaskState.Running) return;
                state = ParallelTaskState.Running;
                startedUtc = DateTime.UtcNow;
                if (Operation != null) currentOperation = Operation;
                if (TotalUnits >= 0)
                {
                    totalUnits = TotalUnits;
                    Interlocked.Exchange(ref unitsComplete, 0);
                }
            }
            ParallelTaskManager.Echo(GetSnapshot(), "started");
            ParallelTaskManager.OnTaskChanged(this);
        }

        /// <summary>Begin one sub-step with a fresh unit count: sets the operation text and TotalUnits, and zeroes UnitsComplete.</summary>
        public void BeginOperation(string Operation, int TotalUnits)
        {
            lock (Sync)
            {
                // Works on a queued task too, but leaves its state unchanged; Start is still
                // needed to mark it Running.
                if (IsFinishedUnsafe()) return;
                currentOperation = Operation ?? "";
                totalUnits = Math.Max(0, TotalUnits);
                Interlocked.Exchange(ref unitsComplete, 0);
            }
            ParallelTaskManager.OnTaskChanged(this);
        }

        public void SetOperation(string Operation)
        {
            lock (Sync)
            {
                if (IsFinishedUnsafe()) return;
                currentOperation = Operation ?? "";
            }
            ParallelTaskManager.OnTaskChanged(this);
        }

        /// <summary>
        /// May be called without Start. startedUtc is then filled in so Elapsed is about zero
        /// instead of undefined. Progress is forced to the total, so Fraction is 1, and a null
        /// FinalOperation keeps the current text. The finished line is echoed by OnTaskChanged, not
        /// here.
        /// </summary>
        public void Complete(string FinalOperation = "Done")
        {
            lock (Sync)
            {
                if (IsFinishedUnsafe()) return;
                if (startedUtc == DateTime.MinValue) startedUtc = DateTime.UtcNow;
                state = ParallelTaskState.Completed;
                finishedUtc = DateTime.UtcNow;
                if (FinalOperation != null) currentOperation = FinalOperation;
                if (totalUnits > 0) Interlocked.Exchange(ref unitsComplete, totalUnits);
            }
            ParallelTaskManager.OnTaskChanged(this);
        }

        public void Fail(int ErrorStatus, string Message)
        {
            // A failure always carries a non-zero status: None is recorded as Exception. Only
            // Cancelled leads to the Cancelled state; every other code leads to Failed.
            if (ErrorStatus == ParallelTaskError.None) ErrorStatus = ParallelTaskError.Exception;
            lock (Sync)
            {
                if (IsFinishedUnsafe()) return;
                if (startedUtc == DateTime.MinValue) startedUtc = DateTime.UtcNow;
                state = ErrorStatus == ParallelTaskError.Cancelled ? ParallelTaskState.Cancelled : ParallelTaskState.Failed;
                errorStatus = ErrorStatus;
                errorMessage = Message ?? "";
                finishedUtc = DateTime.UtcNow;
            }
            ParallelTaskManager.OnTaskChanged(this);
        }

        /// <summary>Convenience for wrapping Task.Wait() failures; preserves OperationCanceledException as Cancelled.</summary>
        public void Fail(Exception Error)
        {
            // The operation text for the cancel message is read through a snapshot before the
            // inner Fail takes the lock. A null Error stays null after Unwrap and is recorded as
            // "Unknown error".
            Exception E = Unwrap(Error);
            if (E is OperationCanceledException)
            {
                Fail(ParallelTaskError.Cancelled, "Cancelled during: " + GetSnapshot().CurrentOperation);
                return;
            }
            Fail(ParallelTaskError.Exception, E == null ? "Unknown error" : E.GetType().Name + ": " + E.Message);
        }

        /// <summary>
        /// Neither unit method checks the state, takes the lock or raises TaskChanged. Listeners
        /// see progress only in the next snapshot, and counts past the total are clamped to 1 by
        /// Fraction.
        /// </summary>
        public void AddUnits(int Count) { if (Count != 0) Interlocked.Add(ref unitsComplete, Count); }

        public void SetUnitsComplete(int Count) { Interlocked.Exchange(ref unitsComplete, Count); }

        /// <summary>
        /// Changes the total without raising TaskChanged.
        /// </summary>
        public void SetTotalUnits(int TotalUnits)
        {
            lock (Sync)
            {
                if (IsFinishedUnsafe()) return;
                totalUnits = Math.Max(0, TotalUnits);
            }
        }

        public CancellationToken Token { get { return Cancellation.Token; } }
        public bool IsCancellationRequested { get { return Cancellation.IsCancellationRequested; } }

        /// <summary>
        /// Ask the worker to stop. The worker decides when to honour it by calling
        /// ThrowIfCancellationRequested() (or by passing Token to CancellationToken.ThrowIfCancellationRequested).
        /// A task that is still Queued is failed immediately, since no worker has started it.
        /// </summary>
        public void RequestCancel()
        {
            // State is read under the lock, but Cancel runs after the lock is released, so
            // callbacks registered on Token execute without Sync held. A running task stays
            // Running until its worker observes the token; only TaskChanged is raised, so displays
            // show "cancel requested".
            bool WasQueued;
            lock (Sync)
            {
                if (IsFinishedUnsafe()) return;
                WasQueued = state == ParallelTaskState.Queued;
            }
            try { Cancellation.Cancel(); } catch (AggregateException) { }
            if (WasQueued)
            {
                Fail(ParallelTaskError.Cancelled, "Cancelled before it started");
                return;
            }
            ParallelTaskManager.OnTaskChanged(this);
        }

        /// <summary>
        /// Throws OperationCanceledException, which Fail(Exception) records as Cancelled rather
        /// than Failed.
        /// </summary>
        public void ThrowIfCancellationRequested() { Cancellation.Token.ThrowIfCancellationRequested(); }

        public bool IsFinished { get { lock (Sync) return IsFinishedUnsafe(); } }
        public ParallelTaskState State { get { lock (Sync) return state; } }

        /// <summary>
        /// All fields are copied under one lock so the snapshot is consistent; unitsComplete is
        /// read with Volatile.Read because it is written outside the lock.
        /// </summary>
        public ParallelTaskInfo GetSnapshot()
        {
            lock (Sync)
                return new ParallelTaskInfo(ID, Name, currentOperation, totalUnits, Volatile.Read(ref unitsComplete),
                    errorStatus, errorMessage, state, createdUtc, startedUtc, finishedUtc, Cancellation.IsCancellationRequested);
        }

        public override string ToString() { return GetSnapshot().ToSummaryLine(); }

        private bool IsFinishedUnsafe() { return state == ParallelTaskState.Completed || state == ParallelTaskState.Failed || state == ParallelTaskState.Cancelled; }

        /// <summary>
        /// Nested aggregates are flattened, and a cancellation is returned ahead of any other inner
        /// exception. For example, {IOException, TaskCanceledException} yields the
        /// TaskCanceledException, which derives from OperationCanceledException. An empty aggregate
        /// is returned unchanged.
        /// </summary>
        internal static Exception Unwrap(Exception e)
        {
            AggregateException AE = e as AggregateException;
            if (AE != null)
            {
                AE = AE.Flatten();
                if (AE.InnerExceptions.Count > 0)
                    return AE.InnerExceptions.FirstOrDefault(x => x is OperationCanceledException) ?? AE.InnerExceptions[0];
            }
            return e;
        }
    }

    /// <summary>
    /// Process-wide registry of ParallelTask objects. Workers Register() a task and drive its state;
    /// readers take snapshots from this class and request cancellation.
    /// </summary>
    public static class ParallelTaskManager
    {
        private static readonly object Sync = new object();
        private static readonly List<ParallelTask> Tasks = new List<ParallelTask>();
        /// <summary>
        /// IDs start at 1, increase under Sync and are never reused, even after a task is removed.
        /// </summary>
        private static int NextID = 1;

        /// <summary>How many finished tasks to keep before the oldest are dropped.</summary>
        public static int MaxFinishedTasks = 100;

        /// <summary>When true each lifecycle change is echoed to the program console (Program.Print(Color,string,string)).</summary>
        public static bool EchoToConsole = true;

        /// <summary>Fired whenever any task's snapshot changes. May be invoked on a worker thread.</summary>
        public static event Action<ParallelTaskInfo> TaskChanged;

        /// <summary>
        /// The task is stored before it is echoed as "queued" and announced; it stays Queued until
        /// the worker calls Start.
        /// </summary>
        public static ParallelTask Register(string Name, int TotalUnits = 0)
        {
            ParallelTask T;
            lock (Sync)
            {
                T = new ParallelTask(NextID++, Name, TotalUnits);
                Tasks.Add(T);
            }
            Echo(T.GetSnapshot(), "queued");
            RaiseTaskChanged(T.GetSnapshot());
            return T;
        }

        /// <summary>
        /// Register a task that has already failed before (or instead of) running, so the error is
        /// recorded and surfaced like that of any other task.
        /// </summary>
        public static ParallelTask RegisterFailed(string Name, int ErrorStatus, string Message)
        {
            ParallelTask T;
            lock (Sync)
            {
                T = new ParallelTask(NextID++, Name, 0);
                Tasks.Add(T);
            }
            // No "queued" line is echoed; Fail reaches OnTaskChanged, which trims, echoes the
            // failure and raises TaskChanged. An ErrorStatus of None is recorded as Exception.
            T.Fail(ErrorStatus, Message);
            return T;
        }

        public static ParallelTask GetTask(int ID)
        {
            // Returns the live task, not a snapshot; null for an unknown ID or one already trimmed
            // or cleared.
            lock (Sync) return Tasks.FirstOrDefault(x => x.ID == ID);
        }

        /// <summary>Snapshots of every retained task, oldest first.</summary>
        public static List<ParallelTaskInfo> GetAllTasks()
        {
            List<ParallelTask> Copy;
            // Only the list copy happens under the manager lock, and snapshots are taken
            // afterwards. Trim and ClearFinished are the only places that take a task lock while
            // holding the manager lock. Task methods release their own lock before calling into
            // the manager, so the two locks are always nested in that order.
            lock (Sync) Copy = Tasks.ToList();
            return Copy.Select(x => x.GetSnapshot()).ToList();
        }

        public static List<ParallelTaskInfo> GetActiveTasks() { return GetAllTasks().Where(x => !x.IsFinished).ToList(); }
        public static List<ParallelTaskInfo> GetFinishedTasks() { return GetAllTasks().Where(x => x.IsFinished).ToList(); }

        /// <summary>Remove every finished task now; returns how many were removed.</summary>
        public static int ClearFinished()
        {
            int Removed;
            // Removes all finished tasks regardless of MaxFinishedTasks; active tasks are kept.
            lock (Sync) Removed = Tasks.RemoveAll(x => x.IsFinished);
            return Removed;
        }

        /// <summary>Request cancellation for a task by ID; returns false when the task is unknown or already finished.</summary>
        public static bool RequestCancel(int ID)
        {
            ParallelTask T = GetTask(ID);
            if (T == null || T.IsFinished) return false;
            T.RequestCancel();
            return true;
        }

        /// <summary>
        /// For a finished task the list is trimmed first, then the completed or failed line is
        /// echoed from the snapshot already taken.
        /// </summary>
        internal static void OnTaskChanged(ParallelTask T)
        {
            ParallelTaskInfo Info = T.GetSnapshot();
            if (Info.IsFinished)
            {
                Trim();
                Echo(Info, null);
            }
            RaiseTaskChanged(Info);
        }

        private static void Trim()
        {
            lock (Sync)
            {
                // Excess is finished tasks minus the limit, with a negative limit treated as 0.
                // With 103 finished and a limit of 100, the first 3 finished tasks in registration
                // order are removed, not the first 3 to finish.
                int Excess = Tasks.Count(x => x.IsFinished) - Math.Max(0, MaxFinishedTasks);
                for (int i = 0; i < Tasks.Count && Excess > 0; i++)
                {
                    // Stepping i back after RemoveAt keeps the element that shifted into slot i
                    // from being skipped.
                    if (Tasks[i].IsFinished) { Tasks.RemoveAt(i); i--; Excess--; }
                }
            }
        }

        private static void RaiseTaskChanged(ParallelTaskInfo Info)
        {
            // Copying the delegate fixes the handler set for this call. Each handler runs
            // separately with its exceptions swallowed, so one failing handler neither stops the
            // others nor reaches the worker thread that reported the change.
            Action<ParallelTaskInfo> H = TaskChanged;
            if (H == null) return;
            foreach (Action<ParallelTaskInfo> d in H.GetInvocationList())
            {
                try { d(Info); } catch { }
            }
        }

        /// <summary>
        /// Echo one lifecycle line to the program console. <paramref name="Verb"/> null with a finished
        /// snapshot yields the completed/failed form; "queued"/"started" are passed explicitly.
        /// </summary>
        internal static void Echo(ParallelTaskInfo Info, string Verb)
        {
            // Lines with an explicit verb, and completions, print in LimeGreen; cancellations and
            // failures print in OrangeRed. Errors from Program.Print are swallowed.
            if (!EchoToConsole) return;
            string Msg;
            bool Warning = false;
            if (Verb != null)
            {
                Msg = "#" + Info.ID.ToString(CultureInfo.InvariantCulture) + " " + Info.Name + " " + Verb;
            }
            else if (Info.State == ParallelTaskState.Completed)
            {
                Msg = "#" + Info.ID.ToString(CultureInfo.InvariantCulture) + " " + Info.Name + " completed in " + ParallelTaskInfo.FormatElapsed(Info.Elapsed);
            }
            else if (Info.State == ParallelTaskState.Cancelled)
            {
                Msg = "#" + Info.ID.ToString(CultureInfo.InvariantCulture) + " " + Info.Name + " cancelled (" + Info.ErrorMessage + ")";
                Warning = true;
            }
            else
            {
                Msg = "#" + Info.ID.ToString(CultureInfo.InvariantCulture) + " " + Info.Name + " failed" +
                      (string.IsNullOrEmpty(Info.CurrentOperation) ? "" : " during \"" + Info.CurrentOperation + "\"") +
                      ": " + Info.ErrorMessage;
                Warning = true;
            }
            try { Program.Print(Warning ? Color.OrangeRed : Color.LimeGreen, "Tasks", Msg); } catch { }
        }
    }

    /// <summary>
    /// Console commands over the task registry. Returns the lines to display.
    /// </summary>
    public static class TaskConsoleCommands
    {
        /// <summary>Finished tasks shown on the bare "tasks" default view (most recent window).</summary>
        public const int RecentFinishedShown = 10;

        /// <summary>
        /// Commands match case-sensitively on the first segment. Accepted forms are "tasks
        /// [all|active|done|clear]", "task &lt;id&gt;" and "task cancel &lt;id&gt;"; anything else
        /// returns a usage or unknown-command line.
        /// </summary>
        public static List<string> Run(string[] Segments)
        {
            List<string> Out = new List<string>();
            if (Segments == null || Segments.Length == 0) return Out;
            string Cmd = Segments[0];
            string Sub = Segments.Length > 1 ? Segments[1] : "";
            if (Cmd == "tasks")
            {
                if (Segments.Length > 2) { Out.Add("Usage: tasks [all | active | done | clear]"); return Out; }
                List<ParallelTaskInfo> All = ParallelTaskManager.GetAllTasks();
                List<ParallelTaskInfo> Active = All.Where(x => !x.IsFinished).ToList();
                List<ParallelTaskInfo> Finished = All.Where(x => x.IsFinished).ToList();
                switch (Sub)
                {
                    case "":
                        AddSection(Out, "Active", Active);
                        // The default view lists every active task but only the latest finished
                        // ones. With 14 finished, Older is 4, the last 10 are shown, and the
                        // header reads "Recent (4 older: tasks done)".
                        int Older = Math.Max(0, Finished.Count - RecentFinishedShown);
                        AddSection(Out, Older > 0 ? "Recent (" + Older.ToString(CultureInfo.InvariantCulture) + " older: tasks done)" : "Finished",
                            Finished.Skip(Older).ToList());
                        break;
                    case "all": AddSection(Out, "All", All); break;
                    case "active": AddSection(Out, "Active", Active); break;
                    case "done": AddSection(Out, "Finished", Finished); break;
                    case "clear":
                        int Removed = ParallelTaskManager.ClearFinished();
                        Out.Add("Removed " + Removed.ToString(CultureInfo.InvariantCulture) + " finished task(s).");
                        break;
                    default: Out.Add("Usage: tasks [all | active | done | clear]"); break;
                }
                return Out;
            }
            if (Cmd == "task")
            {
                int ID;
                // Exactly two segments are required, so "task 5 x" falls through to the usage
                // line.
                if (Segments.Length == 2 && TryParseID(Sub, out ID))
                {
                    ParallelTask T = ParallelTaskManager.GetTask(ID);
                    if (T == null) Out.Add("No task #" + ID.ToString(CultureInfo.InvariantCulture) + " (finished tasks are dropped after " + ParallelTaskManager.MaxFinishedTasks.ToString(CultureInfo.InvariantCulture) + ").");
                    else Out.AddRange(T.GetSnapshot().ToDetailLines());
                    return Out;
                }
                // The finished check is done here rather than through
                // ParallelTaskManager.RequestCancel so each case gets its own message.
                if (Segments.Length == 3 && Sub == "cancel" && TryParseID(Segments[2], out ID))
                {
                    ParallelTask T = ParallelTaskManager.GetTask(ID);
                    if (T == null) Out.Add("No task #" + ID.ToString(CultureInfo.InvariantCulture) + ".");
                    else if (T.IsFinished) Out.Add("Task #" + ID.ToString(CultureInfo.InvariantCulture) + " has already finished.");
                    else { T.RequestCancel(); Out.Add("Cancellation requested for #" + ID.ToString(CultureInfo.InvariantCulture) + " " + T.Name + "."); }
                    return Out;
                }
                Out.Add("Usage: task <id>  |  task cancel <id>");
                return Out;
            }
            Out.Add("Unknown task command.");
            return Out;
        }

        private static void AddSection(List<string> Out, string Title, List<ParallelTaskInfo> Tasks)
        {
            if (Tasks.Count == 0) { Out.Add(Title + ": none"); return; }
            Out.Add(Title + ":");
            foreach (ParallelTaskInfo T in Tasks) Out.Add("  " + T.ToSummaryLine());
        }

        private static bool TryParseID(string Text, out int ID)
        {
            // Every leading '#' is removed, so "#5" and "##5" both give 5. NumberStyles.Integer
            // accepts surrounding spaces and a sign, so "-3" parses but finds no task.
            return int.TryParse(Text.TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out ID);
        }
    }
}
