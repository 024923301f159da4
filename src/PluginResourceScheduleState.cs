/*
 * Tracks the alert state of one plugin resource schedule across successive metric readings, and
 * decides for each reading whether it counts as an anomaly. IsAnomaly compares the value with the
 * schedule's threshold and then moves a three-state machine: Normal, then Triggered, then Alert.
 * The alert is held back until the breach has lasted AlertDuration seconds. CurrentState and
 * StateChangedAt carry over between calls, so the readings for one schedule must go to the same
 * instance and in order.
 */
using Aggregator.Agent.Core.Metrics;
using Newtonsoft.Json;
using System;

namespace Aggregator.Agent.Core
{
    public class PluginResourceScheduleState
    {
        /// <summary>
        /// The schedule itself is left out of JSON; only its id is written, through ScheduleId.
        /// </summary>
        [JsonIgnore]
        public PluginResourceSchedule Schedule { get; private set; }

        public int ScheduleId
        {
            get
            {
                return Schedule.Id;
            }
        }

        public enum StateType
        {
            Normal = 0,
            Triggered = 1,
            Alert = 2,
        }
        public StateType CurrentState { get; set; }
        /// <summary>
        /// Stays null until the first transition. It is set to UtcNow on every state change and
        /// read in Triggered to measure how long the breach has lasted.
        /// </summary>
        public DateTime? StateChangedAt { get; set; }

        public PluginResourceScheduleState(PluginResourceSchedule pluginResourceSchedule)
        {
            Schedule = pluginResourceSchedule;
            CurrentState = StateType.Normal;
        }

        /// <summary>
        /// Returns true in two cases: when a reading moves the state into Alert, and on the first
        /// non-breaching reading after Alert. Further breaching readings while already in Alert
        /// return false. Example with AlertDuration 60: breaches at 0s, 30s and 65s return false,
        /// false, true; a breach at 90s returns false; the next normal reading returns true and
        /// resets the state to Normal.
        /// </summary>
        public virtual bool IsAnomaly(CollectedMetric metric)
        {
            bool isAnomaly = false;
            bool alertThresholdTriggered = false;

            switch (Schedule.AlertOperator)
            {
                case "gt":
                    alertThresholdTriggered = metric.Value > Schedule.AlertValue;
                    break;
                case "lt":
                    alertThresholdTriggered = metric.Value < Schedule.AlertValue;
                    break;
                case "eq":
                    alertThresholdTriggered = metric.Value == Schedule.AlertValue;
                    break;
                case "ne":
                    alertThresholdTriggered = metric.Value != Schedule.AlertValue;
                    break;
                // An unrecognised operator leaves alertThresholdTriggered false, so the reading is
                // treated as normal and clears any Triggered or Alert state.
                default:
                    break;
            }

            if (alertThresholdTriggered)
            {
                switch (CurrentState)
                {
                    case StateType.Normal:
                        // A null or zero duration skips Triggered and alerts on the first breach.
                        if (Schedule.AlertDuration.GetValueOrDefault() == 0)
                        {
                            CurrentState = StateType.Alert;
                            StateChangedAt = DateTime.UtcNow;
                            isAnomaly = true;
                        }
                        else
                        {
                            CurrentState = StateType.Triggered;
                            StateChangedAt = DateTime.UtcNow;
                        }
                        break;
                    case StateType.Triggered:
                        // StateChangedAt was set when Triggered was entered, so it always has a
                        // value here.
                        double elapsedTime = (DateTime.UtcNow - StateChangedAt.Value).TotalSeconds;

                        if (elapsedTime >= Schedule.AlertDuration)
                        {
                            CurrentState = StateType.Alert;
                            StateChangedAt = DateTime.UtcNow;
                            isAnomaly = true;
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Leaving Alert is reported as an anomaly once, so the clearing of an alert is
                // also signalled.
                if (CurrentState == StateType.Alert)
                {
                    isAnomaly = true;
                }
                // A Triggered state that never reached Alert returns quietly to Normal, so the
                // next breach starts timing from zero.
                if (CurrentState != StateType.Normal)
                {
                    CurrentState = StateType.Normal;
                    StateChangedAt = DateTime.UtcNow;
                }
            }

            return isAnomaly;
        }
        
    }
}
