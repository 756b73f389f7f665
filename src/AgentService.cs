/*
 * Runs the agent as a Windows service. OnStart loads the configuration and starts AgentWorker on a
 * long-running task, and OnStop and OnShutdown cancel that task and wait a bounded time for it to
 * finish. Any failure other than cancellation is logged and ends the process with exit code 1.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteWorkspace
{
    public sealed class AgentService : ServiceBase
    {
        private CancellationTokenSource cancellation;
        private Task worker;

        public AgentService()
        {
            ServiceName = Platform.ServiceName;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            cancellation = new CancellationTokenSource();
            worker = Task.Factory.StartNew(delegate {
                try { new AgentWorker(Platform.LoadConfig()).Run(cancellation.Token); }
                catch (OperationCanceledException) { }
                catch (Exception exception) { Platform.Log("Service failure: " + exception.GetType().Name + ": " + exception.Message); Environment.Exit(1); }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        protected override void OnStop()
        {
            if (cancellation != null) cancellation.Cancel();
            // The controller is asked for 30 seconds, but the worker gets only 25, so a worker
            // that ignores cancellation is ended by Environment.Exit(1) before that extra time
            // runs out.
            RequestAdditionalTime(30000);
            if (worker != null && !worker.Wait(25000)) Environment.Exit(1);
        }

        protected override void OnShutdown() { OnStop(); }
    }
}
