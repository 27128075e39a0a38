/*
 * Caps how many Task objects run at once and times out the ones that run too long. WaitUntilIdle
 * blocks the caller until a slot is free, stamps the start time and runs the task's delegate
 * asynchronously on a pool thread. The completion callback frees the slot, wakes one waiter and
 * stores the result or error. A one-minute timer drops tasks older than the expiry, gives them an
 * error and reports them finished, so the late callback finds no slot to free and reports nothing.
 * All slot state is guarded by syncLock, which is also the monitor that waiters sleep on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace HouseCommon
{
    public class TaskWindowController
    {
        /// <summary>
        /// Upper bound on executingSet entries; GetTaskWin refuses a slot once Count reaches it.
        /// </summary>
        private readonly int maxExcutingTaskWin;
        /// <summary>
        /// Age in milliseconds after which the timer treats a running task as expired.
        /// </summary>
        private int expireMiliSeconds;
        private System.Timers.Timer timer;
        private object syncLock;
        /// <summary>
        /// Running tasks mapped to their start time. Keys compare by reference, since Task
        /// overrides neither Equals nor GetHashCode.
        /// </summary>
        private Dictionary<Task, DateTime> executingSet;

        public event TaskFinishHandler taskFinish;
        public event StringHandler Log;

        /// <summary>
        /// Defaults: four concurrent tasks and an expiry of 90000 ms, which is 90 seconds.
        /// </summary>
        public TaskWindowController()
            : this(4, 90000)
        { }

        public TaskWindowController(int maxExecutingTask, int expireMiliSeconds)
        {
            maxExcutingTaskWin = maxExecutingTask;
            this.expireMiliSeconds = expireMiliSeconds;

            syncLock = new object();

            executingSet = new Dictionary<Task, DateTime>(maxExcutingTaskWin);

            // The expiry check only exists for a positive expiry below int.MaxValue; with zero, a
            // negative value or int.MaxValue no timer is made and tasks never expire. The check
            // runs every 60 s, so with 90000 ms a task started 31 s after a tick is 89 s old two
            // ticks later and is only removed at the next one, 149 s after it started.
            if (expireMiliSeconds < int.MaxValue && expireMiliSeconds > 0)
            {
                timer = new System.Timers.Timer(1000 * 60);
                timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                timer.Start();
            }
        }

        /// <summary>
        /// Expired entries are collected first and removed in a second loop, because the dictionary
        /// cannot change while it is enumerated. Each removal pulses once, matching the one slot it
        /// frees.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DateTime expire = DateTime.Now.AddMilliseconds(-1 * expireMiliSeconds);

            List<Task> tmpList = new List<Task>(executingSet.Count);
            lock (syncLock)
            {
                foreach (KeyValuePair<Task, DateTime> taskWin in executingSet)
                {

                    if (taskWin.Value < expire)
                        tmpList.Add(taskWin.Key);
                }

                foreach (Task k in tmpList)
                {
                    // Removing here means the completion callback will find the task gone and
                    // leave the finish notification to this timer.
                    if (executingSet.Remove(k))
                    {
                        k.Error = new Exception(" task操作超时 ");
                        Monitor.Pulse(syncLock);
                    }
                }
            }

            // Finish notifications are raised after the lock is released, so handlers run without
            // holding syncLock.
            foreach (Task k in tmpList)
            {
                if (k.Error != null)
                    OnTaskFinish(k);
            }
        }

        /// <summary>
        /// Blocks the calling thread until a slot is free, then starts the task and returns at
        /// once; completion is reported later through taskFinish and the task's FinishHandler on a
        /// pool thread.
        /// </summary>
        public void WaitUntilIdle(Task task)
        {

            while (true)
            {

                lock (syncLock)
                {

                    if (GetTaskWin(task))
                    {
                        //ok,获取到任务窗口了,执行任务吧
                        break;
                    }
                    // Wait releases syncLock while sleeping; after each Pulse the loop checks the
                    // count again, because another waiter may have taken the slot first.
                    Monitor.Wait(syncLock);

                }
            }

            // The task itself is passed as the async state, so the callback reads it back from
            // ia.AsyncState.
            task.TaskAction.BeginInvoke(task.Args, delegate(IAsyncResult ia)
            {
                Task t = null;
                bool expired = false;
                try
                {

                    t = ia.AsyncState as Task;

                    lock (syncLock)
                    {
                        // FreeTaskWin returns false when the timer has already removed this task;
                        // it then counts as expired, its slot was already pulsed, and its result
                        // is discarded.
                        expired = !FreeTaskWin(t);
                        if (!expired)
                            Monitor.Pulse(syncLock); //释放任务时，发送消息
                    }
                    // 处理过时异步调用,不处理结果
                    if (expired)
                    {
                        // EndInvoke is still called to complete the asynchronous call; its result
                        // or exception is not stored.
                        t.TaskAction.EndInvoke(ia);
                    }
                    else
                    {
                        t.EndTime = DateTime.Now;
                        t.Result = t.TaskAction.EndInvoke(ia);

                    }


                }
                catch (Exception ex)
                {
                    // An exception thrown by the task's delegate surfaces here through EndInvoke.
                    // The log text starts with the controller's ToString, which is its type name.
                    if(!expired)
                        t.Error = ex;
                    OnLog(ToString()+" taskaction error  " + ex);
                }
                finally
                {
                    // Expired tasks were already reported by the timer, so only live tasks are
                    // reported here, exactly once, whether they succeeded or threw.
                    if (!expired)
                        OnTaskFinish(task);
                }
            }, task);

        }

        private void OnLog(string info)
        {
            if (Log != null)
                Log(info);
        }

        /// <summary>
        /// Caller must hold syncLock. On success the same timestamp goes into the dictionary and
        /// into StartTime; the dictionary copy is what the timer's age check reads.
        /// </summary>
        private bool GetTaskWin(Task task)
        {
            if (executingSet.Count >= maxExcutingTaskWin)
            {
                return false;
            }
            else
            {
                task.StartTime = executingSet[task] = DateTime.Now;
                return true;
            }
        }

        /// <summary>
        /// Caller must hold syncLock; returns false when the timer has already removed the task.
        /// </summary>
        private bool FreeTaskWin(Task task)
        {

            return executingSet.Remove(task);

        }

        /// <summary>
        /// The controller-wide event fires before the per-task callback.
        /// </summary>
        private void OnTaskFinish(Task task)
        {
            if (taskFinish != null)
                taskFinish(task);

            if (task.FinishHandler != null)
                task.FinishHandler(task);
        }

        public bool HasTask()
        {
            return executingSet.Count > 0;
        }

    }

    /// <summary>
    /// One unit of work for TaskWindowController: the delegate and its arguments, the times the
    /// controller stamps, and the result or error.
    /// </summary>
    public class Task
    {
        protected TaskHandler taskAction;
        protected DateTime startTime;
        protected DateTime endTime;
        protected object[] args;
        protected object result;
        protected Exception error;
        protected int type;
        protected TaskFinishHandler finishHandler;

        public Task(TaskHandler _taskAction, object[] _args)
        {
            taskAction = _taskAction;
            args = _args;
            type = 0;
        }

        public Task(TaskHandler _taskAction, TaskFinishHandler _taskFinishCallback, object[] _args)
            : this(_taskAction, _args)
        {
            finishHandler = _taskFinishCallback;
        }

        protected Task()
        {

        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public object[] Args
        {
            get { return args; }
        }

        public object Result
        {
            get { return result; }
            set { result = value; }
        }

        public int Type
        {
            get { return type; }
            set { type = value; }
        }

        public TaskHandler TaskAction
        {
            get { return taskAction; }
            set { taskAction = value; }
        }

        public Exception Error
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// Builds a list of "Name = value; " pairs from public instance properties, leaving out
        /// nulls, arrays and delegates, so Args, TaskAction and FinishHandler are skipped; each
        /// argument is then appended on its own. DateTime values are never null, so StartTime and
        /// EndTime always appear, as DateTime.MinValue when not stamped.
        /// </summary>
        public override string ToString()
        {

            string str = string.Empty;

            System.Reflection.PropertyInfo[] infos = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (System.Reflection.PropertyInfo info in infos)
            {
                object v = info.GetValue(this, null);

                if (v != null)
                {
                    if (info.PropertyType.IsArray || typeof(Delegate).IsAssignableFrom(info.PropertyType))
                    {
                        continue;
                    }

                    str += (info.Name + " = " + v.ToString());
                    str += "; ";
                }
            }

            if(args!=null)
                foreach(object o in args)
                {
                    str += (o + "; ");
                }

            return str;
        }

        public TaskFinishHandler FinishHandler
        {
            get { return finishHandler; }
        }
    }
}
