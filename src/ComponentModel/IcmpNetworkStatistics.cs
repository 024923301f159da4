/*
 * Derives jitter, packet loss percentage and an opinion score from ping samples, all once in the
 * constructor and read-only afterwards. Jitter is the mean absolute RTT change between consecutive
 * successful samples. Loss is failed samples as a percentage of all samples. The score combines
 * mean RTT, jitter, a fixed codec delay and loss. An empty list leaves all three null, and the
 * score is null whenever jitter is.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public struct IcmpNetworkStatistics
    {
        private const float CodecDelay = 10.0f;
        private readonly float? jitter;
        private readonly float? packetLoss;
        private readonly float? mos;

        public float? Jitter { get { return this.jitter; } }
        public float? PacketLoss { get { return this.packetLoss; } }
        public float? MOS { get { return this.mos; } }

        public IcmpNetworkStatistics(List<IIcmpNetworkSample> samples) {
            // A struct constructor must assign every field before calling instance methods such as
            // ComputeJitter, which this line guarantees.
            this = default(IcmpNetworkStatistics);
            if(samples.Any()) {
                this.jitter = this.ComputeJitter(samples);
                // Example: 2 failures in 8 samples give 2 / 8 * 100 = 25.
                this.packetLoss = (float)(samples.Where(each => !each.Success).Count()) / samples.Count * 100.0f;

                if (this.jitter.HasValue) {
                    this.mos = ComputeMos(samples, this.jitter.Value, this.packetLoss.Value);
                }
                else {
                    this.mos = null;
                }
            }
            else{
                this.jitter = this.packetLoss = this.mos = null;
            }
        }

        private float? ComputeJitter(List<IIcmpNetworkSample> samples)
        {
            // Need at least two packets sent to compute jitter
            if (samples.Count <= 1) {
                return null;
            }

            // http://stackoverflow.com/questions/10592411/iterate-over-a-list-and-do-something-with-each-successive-pair-of-items
            //
            // ping     rtt
            // ---------------
            //    1     1.24
            //    2     1.44
            //    3     1.45
            //    4     2.44
            //    5     1.13

            // pair-wise RTT: 
            //     6    0.20
            //     7    0.01
            //     8    0.99
            //     9    1.31

            List<float> pairWiseSamples = new List<float>();
            // Failed samples are skipped without breaking the chain. Example: successful RTTs
            // 1.24, 1.44 and 1.45 give differences 0.20 and 0.01 and jitter 0.105.
            float? current = null;
            foreach(IIcmpNetworkSample each in samples)
            {
                if (each.Success) {
                    if (current.HasValue) {
                        pairWiseSamples.Add(Math.Abs(each.Rtt - current.Value));
                    }

                    current = each.Rtt;
                }
            }

            // Null when fewer than two samples succeeded, however long the list is.
            if(!pairWiseSamples.Any())
            {
                return null;
            }
            else
            {
                // http://networkengineering.stackexchange.com/questions/1322/what-is-network-jitter
                var numerator = pairWiseSamples.Sum();
                var denominator = pairWiseSamples.Count;

                return numerator / denominator;
            }
        }

        private float? ComputeMos(List<IIcmpNetworkSample> samples, float jitter, float packetLoss) {

            var successfulSamples = samples.Where(s => s.Success);
            if(!successfulSamples.Any())
            {
                return null;
            }

            // Example: mean RTT 40 and jitter 5 give 40 + 10 + 10 = 60, below 160, so R = 93.2 -
            // 60 / 40 = 91.7 before loss.
            float meanRtt = successfulSamples.Sum(s => s.Rtt) / successfulSamples.Count();
            float delayEffect = meanRtt + 2*jitter + IcmpNetworkStatistics.CodecDelay;

            float rFactor;
            if (delayEffect < 160)
                rFactor = (93.2f - (delayEffect / 40.0f));
            else
                rFactor = (93.2f - (delayEffect - 120.0f) / 10.0f);

            // Each percent of loss removes 2.5 points; at 25 percent loss the example above drops
            // to 91.7 - 62.5 = 29.2.
            rFactor -= (2.5f * packetLoss);

            // A negative R maps to the floor of 1; otherwise the cubic maps R to the score, so R
            // 91.7 gives about 4.38.
            return rFactor < 0 ? 1.0f
                               : (1.0f + 0.035f * rFactor + .000007f * rFactor * (rFactor - 60.0f) * (100.0f - rFactor));
        }
    }
}
