// Host example: does Burn's part with the engine stand-in. It takes variables as Name=Value from
// its command line, creates the bootstrapper application as Burn does, starts it, waits for Quit
// and prints the planned package states and the exit code.
using System;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace IxtaTia.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var engine = new EngineStandIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BootstrapperApplicationData.xml"));
            foreach (string arg in args)
            {
                int separator = arg.IndexOf('=');
                engine.Variables[arg.Substring(0, separator)] = arg.Substring(separator + 1);
            }

            var command = default(Command);
            engine.Application = new BootstrapperApplicationFactory().Create(engine, ref command);
            engine.Application.OnStartup();
            engine.Quitted.WaitOne();

            foreach (var planned in engine.PlannedStates)
            {
                Console.WriteLine("{0}: {1}", planned.Key, planned.Value);
            }
            Console.WriteLine("Exit code: {0}", engine.ExitCode);
            return engine.ExitCode;
        }
    }
}
