/*
 * Drives DeploymentManager against a store that Installation.Create builds with 0 or 1 deployment
 * threads. Events arrive on pool threads, so they are collected and read under a lock on the
 * events list. Names filters them by status type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeploymentComm;
using ESECCrmi;
using Xunit;

namespace Deployment.Tests
{
    public class DeploymentManagerTests
    {
        List<DeploymentStatusArgs> events = new List<DeploymentStatusArgs>();
        int updates;

        /// <summary>
        /// With 0 threads the tests see only CREATED events and no progress, so queued tasks stay
        /// queued and can be inspected.
        /// </summary>
        DeploymentManager Start(int deploymentThreads, params string[] computers)
        {
            Installation.Create(deploymentThreads, computers);
            DeploymentManager manager = new DeploymentManager();
            manager.StatusChanged += (sender, e) => { lock (events) events.Add(e); };
            manager.ComputerUpdate += (removed, computer) => { lock (events) updates++; };
            return manager;
        }

        string[] Names(DeploymentHistory.StatusType type)
        {
            lock (events)
            {
                return events.Where(e => e.Type == type).Select(e => e.ComputerName).ToArray();
            }
        }

        [Fact]
        public void RefreshQueuesDueComputersOnce()
        {
            // Only "due" is both pending and scheduled in the past. "done" is not pending, "later"
            // is due in an hour and "unscheduled" has a schedule of 0.
            DeploymentManager manager = Start(0,
                Installation.Computer("due", true, Installation.Due),
                Installation.Computer("done", false, Installation.Due),
                Installation.Computer("later", true, DateTime.Now.AddHours(1).ToOADate()),
                Installation.Computer("unscheduled", true, 0));

            manager.Refresh();
            // The second refresh adds no CREATED event, so a computer that is already queued is
            // not queued twice.
            manager.Refresh();

            Assert.Equal(new[] { "due" }, Names(DeploymentHistory.StatusType.CREATED));
            Assert.Empty(Names(DeploymentHistory.StatusType.PROGRESS));
        }

        [Fact]
        public void RefreshQueuesAtMostThirty()
        {
            // Thirty-five due computers give thirty CREATED events from one refresh.
            DeploymentManager manager = Start(0, Enumerable.Range(0, 35)
                .Select(i => Installation.Computer("pc" + i, true, Installation.Due)).ToArray());

            manager.Refresh();

            Assert.Equal(30, Names(DeploymentHistory.StatusType.CREATED).Length);
        }

        [Fact]
        public void FinishedTaskStartsTheNextOne()
        {
            DeploymentManager manager = Start(1,
                Installation.Computer("pc1", true, Installation.Due),
                Installation.Computer("pc2", true, Installation.Due),
                Installation.Computer("pc3", true, Installation.Due));

            manager.Refresh();
            // Finish raises ComputerUpdate once per task, so three updates mean that all three
            // tasks ended.
            Installation.WaitFor(() => { lock (events) return updates == 3; });

            // One task runs at a time: each one connects after the one before it failed at the
            // registry step (there is no remote registry here).
            string[] steps;
            lock (events)
            {
                steps = events.Where(e => e.Type != DeploymentHistory.StatusType.CREATED)
                    .Select(e => e.Type + " " + e.ComputerName).ToArray();
            }
            Assert.Equal(new[] { "PROGRESS pc1", "FAILED pc1", "PROGRESS pc2", "FAILED pc2", "PROGRESS pc3", "FAILED pc3" }, steps);
            Assert.All(events.Where(e => e.Type == DeploymentHistory.StatusType.FAILED),
                e => Assert.Equal("Failed to open registry connection", e.Message));
            // Even after a failure the record is no longer pending.
            Assert.False(Installation.Record("pc3").PendingDeployment);
        }

        [Fact]
        public void ReportStatusResendsQueuedTasksUntilStopped()
        {
            DeploymentManager manager = Start(0,
                Installation.Computer("pc1", true, Installation.Due),
                Installation.Computer("pc2", true, Installation.Due));
            manager.Refresh();
            events.Clear();

            manager.ReportStatus();
            Assert.Equal(new[] { "pc1", "pc2" }, Names(DeploymentHistory.StatusType.CREATED));
            // A task that has not started reports its initial progress of -1.
            Assert.All(events, e => Assert.Equal(-1, e.Progress));

            // After WaitToStop, a refresh raises no events at all.
            manager.WaitToStop();
            events.Clear();
            manager.Refresh();
            Assert.Empty(events);
        }

        [Fact]
        public void StoppedTaskReportsCanceledAndStaysPending()
        {
            Start(1, Installation.Computer("pc1", true, Installation.Due));
            // The task is built directly, not through the manager. Start only prepares the store
            // that the pending check reads.
            DeploymentTask task = new DeploymentTask();
            task.ComputerId = "id-pc1";
            task.ComputerName = "pc1";
            task.StatusChanged += (sender, e) => events.Add(e);
            bool finished = false;
            task.DeploymentFinished += t => finished = true;

            // Stopping before Execute makes the first Step throw, so the only event is CANCELED
            // and Finish never clears the pending flag.
            task.SignalStop();
            task.Execute(null);

            Assert.Equal(new[] { "pc1" }, Names(DeploymentHistory.StatusType.CANCELED));
            Assert.Single(events);
            // DeploymentFinished still fires from the finally block.
            Assert.True(finished);
            Assert.True(Installation.Record("pc1").PendingDeployment);
        }
    }
}
