/*
 * Exercises the kit through a test subclass that records each hook it reaches, and through an
 * installer subclass. Each test builds a service with StartedUp, which runs StartUpShared. It then
 * drives the start and stop paths through public wrappers and checks the event log messages,
 * static paths and globals, the registry key and the timer state. Every test gets its own event
 * log folder, so it reads only its own entries. Ticks are awaited through a wait handle with a
 * timeout rather than by sleeping.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.WindowsServiceKit.Tests
{
    // Stands in for a user's service.
    public class TestService : CustomWindowsService
    {
        /// <summary>
        /// Public so the tests can read what each hook saw; mInitShared and mStopped turn true once
        /// InitShared and OnStop1 run.
        /// </summary>
        public bool mInitShared, mStopped;
        public string[] mStartArgs;
        public string mStartError;
        /// <summary>
        /// Set by the first tick and left set, so a test can wait on it with a timeout.
        /// </summary>
        public ManualResetEvent mTicked = new ManualResetEvent(false);

        public override string Title { get { return "Kit Test Service"; } }
        public override string RegistryRoot { get { return "KitTest"; } }
        /// <summary>
        /// At 300 ms, several ticks fit well inside the five-second wait of the timer test.
        /// </summary>
        public override double Interval { get { return 300.0; } }

        /// <summary>
        /// These wrappers let the tests call the start-up, start and stop paths from outside the
        /// class.
        /// </summary>
        public void StartUp() { StartUpShared(); }
        public void Start(string[] args) { OnStart(args); }
        public void StopService() { OnStop(); }
        protected override void InitShared() { mInitShared = true; }
        protected override void OnStop1() { mStopped = true; }
        protected override void OnTimerTick(ElapsedEventArgs e) { mTicked.Set(); }

        /// <summary>
        /// Records the arguments before throwing, so one test can check both that they arrived and
        /// how a failing start hook is handled.
        /// </summary>
        protected override void OnStart1(string[] args)
        {
            mStartArgs = args;
            if (mStartError != null)
                throw new InvalidOperationException(mStartError);
        }
    }

    public class TestServiceInstaller : CustomWindowsServiceInstaller
    {
        public override string Title { get { return "Kit Test Service"; } }
    }

    // Url, GlobalVariables and Registry.Shared are static: these tests stay in one class.
    public class WindowsServiceKitTests
    {
        const string Company = "TorbeTra Software";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test points Mono's local event log
        /// store at a new temp folder and Logged sees no other test's entries.
        /// </summary>
        public WindowsServiceKitTests()
        {
            string lFolder = Path.Combine(Path.GetTempPath(), "kit-eventlog-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + lFolder);
        }

        /// <summary>
        /// Returns the message of every entry in the log named after the company constant.
        /// </summary>
        static string[] Logged()
        {
            return new EventLog(Company).Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        // Info keeps the ticks quiet, so no tick writes while a test reads the log.
        static TestService StartedUp()
        {
            TestService lService = new TestService();
            lService.TraceLevel = TraceLevel.Info;
            lService.StartUp();
            return lService;
        }

        [Fact]
        public void Installer_SetsServiceAndTakesCredentialsFromContext()
        {
            TestServiceInstaller lInstaller = new TestServiceInstaller();
            Assert.Equal("Kit Test Service", lInstaller.ServiceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, lInstaller.ServiceInstaller.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, lInstaller.ServiceProcessInstaller.Account);
            Assert.Equal(new Installer[] { lInstaller.ServiceProcessInstaller, lInstaller.ServiceInstaller },
                lInstaller.Installers.Cast<Installer>());
            Assert.Null(lInstaller.Username);
            // The context is built from command-line style key=value arguments. Username and
            // Password are read from it and stay null while their key is absent.
            lInstaller.Context = new InstallContext(null, new[] { "username=svc" });
            Assert.Equal("svc", lInstaller.Username);
            Assert.Null(lInstaller.Password);
            lInstaller.Context = new InstallContext(null, new[] { "password=secret" });
            Assert.Equal("secret", lInstaller.Password);
        }

        [Fact]
        public void StartUpShared_SetsPathsRegistryGlobalsAndName()
        {
            string lKey = @"Software\TorbeTra Software\WindowsServices\KitTest";
            // The key is deleted first, without failing when it is already absent, so the later
            // OpenSubKey check proves that StartUpShared created it.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(lKey, false);
            using (TestService lService = StartedUp())
            {
                // ExecutablePath is expected to be the kit assembly's location, not the test
                // runner's.
                string lKit = typeof(CustomWindowsService).Assembly.Location;
                string lTemp = Path.Combine(Path.GetTempPath(), Company);
                // Builds the per-service root: the special folder, then the company, then
                // WindowsServices, then the RegistryRoot value KitTest.
                Func<Environment.SpecialFolder, string> lRoot = f => Path.Combine(
                    Environment.GetFolderPath(f), Company, "WindowsServices", "KitTest");
                Assert.Equal(
                    new[] { lKit, Path.GetDirectoryName(lKit), lRoot(Environment.SpecialFolder.ApplicationData),
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        lRoot(Environment.SpecialFolder.CommonApplicationData), lTemp, Path.Combine(lTemp, "KitTest") },
                    new[] { Url.ExecutablePath, Url.StartupPath, Url.UserApplicationDataPath, Url.UserDocumentsPath,
                        Url.CommonApplicationDataPath, Url.CompanyTempPath, Url.ApplicationTempPath }.Select(u => u.ToString()));
                Assert.NotNull(Registry.Shared);
                Assert.NotNull(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(lKey));
                Assert.Equal("Kit Test Service", GlobalVariables.ProgramTitle);
                Assert.Equal(Company, GlobalVariables.Company);
                Assert.Equal(ReleaseStatus.ReleaseCandidate, GlobalVariables.ReleaseStatus);
                // ServiceName comes from Title, while RegistryRoot only names the folders and the
                // registry key.
                Assert.Equal("Kit Test Service", lService.ServiceName);
                Assert.True(lService.mInitShared);
                Assert.Contains("Initializing service...", Logged());
            }
        }

        [Fact]
        public void OnStart_RunsStart1AndStartsTimerWhenEnabled()
        {
            using (TestService lService = StartedUp())
            {
                string[] lArgs = new[] { "-x" };
                lService.Start(lArgs);
                Assert.Contains("Starting the service...", Logged());
                // Same rather than Equal: OnStart1 must receive the very array that was passed in.
                Assert.Same(lArgs, lService.mStartArgs);
                Assert.True(lService.Timer.Enabled);
            }
            using (TestService lService = StartedUp())
            {
                // Cleared before Start, which is where the timer would otherwise be started.
                lService.EnableTimer = false;
                lService.Start(new string[0]);
                Assert.False(lService.Timer.Enabled);
            }
        }

        [Fact]
        public void OnStart_LogsFailureAndStillStartsTimer()
        {
            using (TestService lService = StartedUp())
            {
                // The message is made unique because TorbeTraInternalEventLog.log lies under the
                // user's application data and keeps lines from earlier runs, unlike the per-test
                // event log.
                lService.mStartError = "broken " + Guid.NewGuid();
                // The exception does not escape Start. It is written to both logs, and the timer
                // is still enabled.
                lService.Start(new string[0]);
                string lMessage = "Failed to start service: " + lService.mStartError;
                Assert.Contains(lMessage, Logged());
                string lFile = Path.Combine(Url.UserApplicationDataPath.ToString(), "TorbeTraInternalEventLog.log");
                Assert.Contains(lMessage, File.ReadAllText(lFile));
                Assert.True(lService.Timer.Enabled);
            }
        }

        [Fact]
        public void Timer_RunsTickAndLogsWorkOnlyWhenVerbose()
        {
            foreach (TraceLevel lLevel in new[] { TraceLevel.Info, TraceLevel.Verbose })
            {
                using (TestService lService = StartedUp())
                {
                    // Set after StartedUp, which sets Info, so only the Verbose pass writes "Doing
                    // work..." on its ticks.
                    lService.TraceLevel = lLevel;
                    lService.Start(new string[0]);
                    Assert.True(lService.mTicked.WaitOne(5000));
                    // Stopping first keeps further ticks from writing while Logged enumerates the
                    // entries.
                    lService.Timer.Stop();
                    Assert.Equal(lLevel == TraceLevel.Verbose, Logged().Contains("Doing work..."));
                }
            }
        }

        [Fact]
        public void OnStop_RunsStop1AndStopsTimer()
        {
            using (TestService lService = StartedUp())
            {
                lService.Start(new string[0]);
                lService.StopService();
                Assert.Contains("Stopping the service...", Logged());
                Assert.True(lService.mStopped);
                Assert.False(lService.Timer.Enabled);
            }
        }
    }
}
