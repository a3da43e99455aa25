using System;
using System.Reflection;

namespace MultiCamClient.Tests
{
    /// <summary>
    /// Runs NUnit's console runner on this assembly in this process, so that the program's
    /// Application.StartupPath (its setting and capture folders) is this exe's folder.
    /// Its exit code is the number of failed tests. It exits through Environment.Exit: under Mono,
    /// the remoting thread that NUnit's test agency leaves in accept() at times never takes the
    /// abort that a plain return waits for, and the process then hangs after the run.
    /// </summary>
    static class TestRunner
    {
        static void Main(string[] args)
        {
            string[] runnerArgs = new string[args.Length + 4];
            runnerArgs[0] = Assembly.GetExecutingAssembly().Location;
            runnerArgs[1] = "-domain=None";
            runnerArgs[2] = "-nothread";
            runnerArgs[3] = "-noresult";
            args.CopyTo(runnerArgs, 4);
            Environment.Exit(NUnit.ConsoleRunner.Runner.Main(runnerArgs));
        }
    }
}
