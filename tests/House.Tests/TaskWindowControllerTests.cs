/*
 * Checks that the task controller never runs more than its limit of tasks at once, and that each
 * task, including one that throws, reports exactly once. Five tasks run on pool threads, and each
 * callback adds its task to a list and counts down an event that the test waits on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HouseCommon;
using Xunit;

namespace House.Tests
{
    public class TaskWindowControllerTests
    {
        [Fact]
        public void RunsAtMostTwoAtOnceAndReportsEachTask()
        {
            TaskWindowController controller = new TaskWindowController(2, 60000);
            int running = 0;
            int most = 0;
            List<HouseCommon.Task> reported = new List<HouseCommon.Task>();
            List<HouseCommon.Task> handled = new List<HouseCommon.Task>();
            CountdownEvent done = new CountdownEvent(5);
            controller.taskFinish += t => { lock (reported) reported.Add(t); };
            TaskHandler action = args =>
            {
                // The 150 ms sleep keeps tasks running long enough to overlap, so a limit of 2 is
                // reached rather than just not exceeded.
                int now = Interlocked.Increment(ref running);
                // The lock makes the read-compare-write of the peak count atomic across threads.
                lock (handled) most = Math.Max(most, now);
                Thread.Sleep(150);
                Interlocked.Decrement(ref running);
                if ((int)args[0] == 3)
                {
                    // Task 3 throws, checking that the exception is stored on the task and not
                    // raised to the caller.
                    throw new InvalidOperationException("task 3 failed");
                }
                return (int)args[0] * 10;
            };

            for (int i = 0; i < 5; i++)
            {
                controller.WaitUntilIdle(new HouseCommon.Task(action, t => { lock (handled) handled.Add(t); done.Signal(); }, new object[] { i }));
            }

            // Waits at most 10 seconds for all five callbacks before asserting.
            Assert.True(done.Wait(10000));
            Assert.Equal(2, most);
            Assert.Equal(5, reported.Count);
            foreach (HouseCommon.Task task in handled)
            {
                int n = (int)task.Args[0];
                if (n == 3)
                {
                    Assert.Contains("task 3 failed", task.Error.Message);
                    Assert.Null(task.Result);
                }
                else
                {
                    Assert.Null(task.Error);
                    Assert.Equal(n * 10, task.Result);
                }
            }
            // Once every callback has run, no task should remain queued or running.
            Assert.False(controller.HasTask());
        }
    }
}
