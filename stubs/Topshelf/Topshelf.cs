// Stand-in for the Topshelf service host; not the product itself. It runs the service as a console
// program: HostFactory.Run builds the service, starts it, waits for Ctrl+C (SIGINT) or SIGTERM, stops
// it and ends the process (Mono's messaging over RabbitMQ leaves foreground threads that would keep
// it up; MSMQ leaves none).
// Installing as a system service (and RunAsPrompt's account) is not rebuilt.
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>Runs the configured service until Ctrl+C (or SIGTERM), then ends the process with 0.</summary>
        public static int Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            Console.WriteLine("{0}: {1}", host.ServiceName, host.Description);
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            host.Runner.Start(host.ServiceName);
            Console.WriteLine("Running; Ctrl+C stops.");
            UnixSignal.WaitAny(signals);
            host.Runner.Stop();
            Console.WriteLine("Stopped.");
            Environment.Exit(0);
            return 0;
        }
    }

    public class HostConfigurator
    {
        internal IServiceRunner Runner;
        internal string ServiceName;
        internal string Description;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Runner = service;
        }

        public void RunAsPrompt() { }
        public void SetDescription(string description) => Description = description;
        public void SetDisplayName(string displayName) { }
        public void SetServiceName(string serviceName) => ServiceName = serviceName;
    }

    internal interface IServiceRunner
    {
        void Start(string name);
        void Stop();
    }

    public class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        private Func<string, T> _construct;
        private Action<T> _started;
        private Action<T> _stopped;
        private T _service;

        public void ConstructUsing(Func<string, T> construct) => _construct = construct;
        public void WhenStarted(Action<T> started) => _started = started;
        public void WhenStopped(Action<T> stopped) => _stopped = stopped;

        void IServiceRunner.Start(string name)
        {
            _service = _construct(name);
            _started(_service);
        }

        void IServiceRunner.Stop() => _stopped(_service);
    }
}
