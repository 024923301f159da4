/*
 * Tests BasicServiceHost's worker loop, the jitter, loss and MOS figures of IcmpNetworkStatistics,
 * the alert state machine of PluginResourceScheduleState, and TracerouteSchedule's value equality.
 * The host tests start a real host and poll with WaitFor, because the worker's passes happen while
 * the test goes on. The schedule-state tests feed one reading at a time to IsAnomaly and check
 * CurrentState after it. To reach the end of an alert duration they move StateChangedAt back
 * instead of sleeping.
 */
using Aggregator.Agent.Core.ComponentModel;
using Aggregator.Agent.Core.Metrics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Aggregator.Agent.Core.Tests
{
    public class ComponentModelTests
    {
        /// <summary>
        /// Pass 1 throws, to show that a worker exception does not end the host. Each later pass
        /// continues while Passes is below StopAfter. With StopAfter 3: pass 1 throws, pass 2
        /// returns true and pass 3 returns false.
        /// </summary>
        private sealed class CountingWorker : IServiceHostWorker
        {
            public int Passes;
            public int StopAfter = int.MaxValue;

            public bool Execute()
            {
                Passes++;
                if (Passes == 1)
                {
                    throw new InvalidOperationException("swallowed by the host");
                }
                return Passes < StopAfter;
            }

            public int SleepTime => 10;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // This polls at most 300 times at 10 ms, about three seconds. It then checks once
            // more, so a condition that turns true on the last sleep still counts.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        [Fact]
        public void ServiceHostRunsUntilWorkerReturnsFalse()
        {
            var worker = new CountingWorker { StopAfter = 3 };
            var host = new BasicServiceHost(worker);
            host.Start();
            Assert.True(WaitFor(() => worker.Passes == 3 && !host.IsRunning));
            // The pause and second check prove that no pass runs after the worker returned false.
            Thread.Sleep(50);
            Assert.Equal(3, worker.Passes);
        }

        [Fact]
        public void ServiceHostStopsOnShutdown()
        {
            var worker = new CountingWorker();
            var host = new BasicServiceHost(worker);
            host.Start();
            Assert.True(WaitFor(() => worker.Passes > 2));
            // StopAfter is left at int.MaxValue, so only Shutdown can end this host.
            host.Shutdown();
            Assert.True(WaitFor(() => !host.IsRunning));
        }

        private sealed class Sample : IIcmpNetworkSample
        {
            public Sample(bool success, float rtt) { Success = success; Rtt = rtt; }
            public bool Success { get; }
            public float Rtt { get; }
            public DateTime Timestamp => DateTime.UtcNow;
        }

        [Fact]
        public void IcmpStatisticsSkipFailedSamplesInTheChain()
        {
            var samples = new List<IIcmpNetworkSample>
            {
                new Sample(true, 40f), new Sample(false, 0f), new Sample(true, 45f), new Sample(true, 40f)
            };
            var stats = new IcmpNetworkStatistics(samples);
            // Jitter is the mean gap between successive successful RTTs, with the failed sample
            // skipped: |45-40| and |40-45| both give 5. One loss in four samples is 25 percent.
            Assert.Equal(5f, stats.Jitter.Value, 3);
            Assert.Equal(25f, stats.PacketLoss.Value, 3);
            // mean RTT 41.67 + 2 * 5 + 10 = 61.67 -> R = 93.2 - 1.54 - 62.5 = 29.16
            float r = 93.2f - 61.6667f / 40f - 62.5f;
            Assert.Equal(1f + 0.035f * r + .000007f * r * (r - 60f) * (100f - r), stats.MOS.Value, 3);
        }

        [Fact]
        public void IcmpStatisticsNeedTwoSuccesses()
        {
            // One success in four gives 75 percent loss. Jitter and MOS stay null because they
            // need at least two successes.
            var stats = new IcmpNetworkStatistics(new List<IIcmpNetworkSample> { new Sample(true, 40f), new Sample(false, 0f), new Sample(false, 0f), new Sample(false, 0f) });
            Assert.Null(stats.Jitter);
            Assert.Null(stats.MOS);
            Assert.Equal(75f, stats.PacketLoss.Value, 3);

            var empty = new IcmpNetworkStatistics(new List<IIcmpNetworkSample>());
            // With no samples, loss is null rather than zero.
            Assert.Null(empty.PacketLoss);
            Assert.Null(empty.Jitter);

            // Heavy loss drives R below zero, which maps to the floor of 1.
            var lossy = Enumerable.Repeat<IIcmpNetworkSample>(new Sample(false, 0f), 8).Concat(new[] { new Sample(true, 10f), new Sample(true, 12f) }).ToList();
            // Here 8 of the 10 samples fail.
            Assert.Equal(1f, new IcmpNetworkStatistics(lossy).MOS);
        }

        private static PluginResourceScheduleState StateFor(string op, int? duration)
        {
            return new PluginResourceScheduleState(new PluginResourceSchedule { Id = 7, AlertOperator = op, AlertValue = 10f, AlertDuration = duration });
        }

        private static bool Reading(PluginResourceScheduleState state, float value)
        {
            return state.IsAnomaly(new CollectedMetric { Value = value });
        }

        [Fact]
        public void AnomalyWithoutDurationAlertsAtOnceAndClearsOnce()
        {
            // Operator gt against threshold 10 with no duration. A reading of 11 alerts at once. A
            // reading of 12 while already in Alert returns false, because only changes of state
            // are reported. A reading of 5 returns true as the clearing change.
            var state = StateFor("gt", null);
            Assert.Equal(7, state.ScheduleId);
            Assert.False(Reading(state, 5f));
            Assert.True(Reading(state, 11f));
            Assert.Equal(PluginResourceScheduleState.StateType.Alert, state.CurrentState);
            Assert.False(Reading(state, 12f));
            Assert.True(Reading(state, 5f));
            Assert.Equal(PluginResourceScheduleState.StateType.Normal, state.CurrentState);
            Assert.False(Reading(state, 5f));
        }

        [Fact]
        public void AnomalyWithDurationWaitsInTriggered()
        {
            // The first breach of lt 10 only enters Triggered and returns false. Moving
            // StateChangedAt 61 seconds back passes the 60-second duration, so the next breach
            // alerts.
            var state = StateFor("lt", 60);
            Assert.False(Reading(state, 5f));
            Assert.Equal(PluginResourceScheduleState.StateType.Triggered, state.CurrentState);
            Assert.False(Reading(state, 5f));
            state.StateChangedAt = DateTime.UtcNow.AddSeconds(-61);
            Assert.True(Reading(state, 5f));
            Assert.Equal(PluginResourceScheduleState.StateType.Alert, state.CurrentState);
            // A reading of 15 is not below 10, so the alert clears and the clearing is reported.
            Assert.True(Reading(state, 15f));

            // Triggered that never reached Alert goes back quietly.
            Assert.False(Reading(state, 5f));
            Assert.False(Reading(state, 15f));
            Assert.Equal(PluginResourceScheduleState.StateType.Normal, state.CurrentState);
        }

        [Fact]
        public void AnomalyOperatorsAndUnknownOperator()
        {
            // A duration of 0 alerts on the first breach, as no duration does. The reading 10
            // equals the threshold of 10.
            Assert.True(Reading(StateFor("eq", 0), 10f));
            Assert.True(Reading(StateFor("ne", 0), 9f));
            Assert.False(Reading(StateFor("ne", 0), 10f));

            // gte is not a known operator, so no reading is ever a breach. Forcing CurrentState to
            // Alert makes the next reading a reported return to Normal.
            var unknown = StateFor("gte", null);
            Assert.False(Reading(unknown, 100f));
            Assert.Equal(PluginResourceScheduleState.StateType.Normal, unknown.CurrentState);
            unknown.CurrentState = PluginResourceScheduleState.StateType.Alert;
            Assert.True(Reading(unknown, 100f));
            Assert.Equal(PluginResourceScheduleState.StateType.Normal, unknown.CurrentState);
        }

        [Fact]
        public void TracerouteSchedulesCompareByValue()
        {
            var a = new TracerouteSchedule { Fqdn = "host.example", IpType = "ipv4", TracerouteId = 3 };
            var b = new TracerouteSchedule { Fqdn = "host.example", IpType = "ipv4", TracerouteId = 3 };
            var c = new TracerouteSchedule { Fqdn = "host.example", IpType = "ipv6", TracerouteId = 3 };
            // a and b agree in Fqdn, IpType and TracerouteId; c differs only in IpType. In the
            // HashSet, a and b fold into one entry, which leaves 2.
            Assert.True(a == b);
            Assert.True(a.Equals((object)b));
            Assert.True(a != c);
            Assert.False(a == null);
            Assert.True((TracerouteSchedule)null == null);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.Equal(2, new HashSet<TracerouteSchedule> { a, b, c }.Count);
        }
    }
}
