/*
 * A minimal service built on the kit: Main hands control to StartUpShared, and each time the timer
 * elapses, OnTimerTick writes the signal time to the event log. The installer class beside it
 * gives the same title.
 */
using System;
using System.ComponentModel;
using System.Timers;

using TELTATRO.WindowsServiceKit;

namespace TELTATRO.ExampleService
{
    public class ExampleService : CustomWindowsService
    {
        public override string Title { get { return "Example Service"; } }
        public override string RegistryRoot { get { return "ExampleService"; } }

        public override double Interval
        {
            get { return 5.0 * 1000.0; }//5 seconds in milliseconds.
        }

        protected override void OnTimerTick(ElapsedEventArgs e)
        {
            AddToEventLog(String.Format("Tick at {0}", e.SignalTime));
        }

        static void Main()
        {
            new ExampleService().StartUpShared();
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installer tools find this class when they inspect the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ExampleServiceInstaller : CustomWindowsServiceInstaller
    {
        public override string Title { get { return "Example Service"; } }
    }
}
