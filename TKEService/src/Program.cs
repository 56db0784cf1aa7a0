/*
 * Runs TkeService as a Topshelf service: Topshelf creates one instance, calls Start when the
 * service starts and Stop when it stops, and registers it under the names set below.
 */
using Topshelf;
using TKEIntegration;

namespace TKEService
{
    class Program
    {
        static void Main(string[] args)
        {
            HostFactory.Run(x =>
            {
                x.Service<TkeService>(s =>
                {
                    s.ConstructUsing(name => new TkeService());
                    s.WhenStarted(tc => tc.Start());
                    s.WhenStopped(tc => tc.Stop());
                });
                // RunAsPrompt makes installation ask for the account the service will run under.
                x.RunAsPrompt();

                x.SetDescription("dnaFusion ThyssenKrupp");
                x.SetDisplayName("dnaFusion ThyssenKrupp");
                x.SetServiceName("PrilaRio.dnaFusion.TKE");
            });
        }
    }
}
