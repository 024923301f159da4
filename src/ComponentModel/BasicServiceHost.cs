/*
 * Runs a worker repeatedly on a background thread until Execute returns false or Shutdown signals
 * the wait handle. Each pass is timed and followed by a sleep for the rest of SleepTime. Shutdown
 * ends the loop during that sleep, not in the middle of a pass.
 */
namespace Aggregator.Agent.Core.ComponentModel
{
    using System.Diagnostics;
    using System.Threading;

    public class BasicServiceHost : IServiceHost {
        private readonly ManualResetEvent Waiter = new ManualResetEvent(false);
        private readonly IServiceHostWorker worker;

        public BasicServiceHost(IServiceHostWorker worker) {
            this.worker = worker;
        }

        public bool IsRunning { get; private set; }

        public void Start() {
            new Thread(o => { this.Run(); }) { IsBackground = true }.Start();
        }

        public void Shutdown() {
            this.Waiter.Set();
        }

        private void Run() {
            var timer = new Stopwatch();
            this.IsRunning = true;
            int timeToSleep;

            do {
                timer.Reset();
                timer.Start();

                try {
                    // An exception from Execute is swallowed and the loop goes on; only a false
                    // return ends it.
                    if(!this.worker.Execute()) {
                        break;
                    }
                } catch {
                    // no need to take action with this, will be worked outside the next execute.
                } finally {
                    timer.Stop();
                }

                // Example: SleepTime 1000 and a 300 ms pass sleep 700 ms; a 1200 ms pass would go
                // negative, so the full 1000 ms is used.
                timeToSleep = this.worker.SleepTime - (int)timer.ElapsedMilliseconds;
                if (timeToSleep < 0) {
                    timeToSleep = this.worker.SleepTime;
                }
            } while(!this.Waiter.WaitOne(timeToSleep));

            this.IsRunning = false;
        }
    }
}
