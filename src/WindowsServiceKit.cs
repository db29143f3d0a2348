/*
 * Provides two abstract bases for Windows services: an installer that registers the service and a
 * ServiceBase subclass that runs a repeating timer and writes to the event log. A derived service
 * calls StartUpShared from its entry point. That sets shared paths, a registry root and global
 * values through CoreKit, calls InitShared, then hands control to ServiceBase.Run. The service
 * control manager then calls OnStart and OnStop, which wrap the OnStart1 and OnStop1 hooks and
 * start or stop the timer, whose ticks reach OnTimerTick. Both classes use Title as the service
 * name and event source.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.Timers;

using TELTATRO.CoreKit;

namespace TELTATRO.WindowsServiceKit
{
    /// <summary>
    /// Installs the service as LocalSystem with automatic start, under the name a derived class
    /// gives in Title.
    /// </summary>
    public abstract class CustomWindowsServiceInstaller : Installer
    {
        ServiceProcessInstaller mServiceProcessInstaller = null;
        ServiceInstaller mServiceInstaller = null;

        public abstract string Title { get; }

        #region Properties
        public ServiceProcessInstaller ServiceProcessInstaller
        {
            get { return mServiceProcessInstaller; }
        }


        public ServiceInstaller ServiceInstaller
        {
            get { return mServiceInstaller; }
        }



        /// <summary>
        /// Comes from the installer context parameters and is null when there is no context, no
        /// parameter list or no "username" key.
        /// </summary>
        public string Username
        {
            get
            {
                if (Context == null || Context.Parameters == null)
                    return null;
                if (!Context.Parameters.ContainsKey("username"))
                    return null;
                return Context.Parameters["username"];
            }
        }

        public string Password
        {
            get
            {
                if (Context == null || Context.Parameters == null)
                    return null;
                if (!Context.Parameters.ContainsKey("password"))
                    return null;
                return Context.Parameters["password"];
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Title is abstract and is read inside this base constructor, so the derived override runs
        /// before the derived constructor body and must not depend on fields that body sets.
        /// </summary>
        public CustomWindowsServiceInstaller()
        {
            mServiceProcessInstaller = new ServiceProcessInstaller();
            mServiceInstaller = new ServiceInstaller();
            // LocalSystem needs no credentials, which is why username and password are cleared.
            mServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            mServiceProcessInstaller.Password = null;
            mServiceProcessInstaller.Username = null;
            mServiceInstaller.ServiceName = Title;
            mServiceInstaller.StartType = ServiceStartMode.Automatic;
            // Adding both as child installers makes installing or uninstalling this installer
            // register or remove the process and the service together.
            Installers.AddRange(new Installer[]
                {
                    mServiceProcessInstaller,
                    mServiceInstaller
                }
            );
        }
        #endregion
    }

    public abstract class CustomWindowsService : ServiceBase
    {
        /// <summary>
        /// Holds the instance that last called StartUpShared.
        /// </summary>
        private static CustomWindowsService smShared = null;
        
        private System.Timers.Timer mTimer = null;
        private ExecContext mExecContext;
        private System.Diagnostics.TraceLevel mTraceLevel;

        public abstract string RegistryRoot { get; }
        public abstract string Title { get; }

        public bool EnableTimer { get; set; }
        public virtual ReleaseStatus ReleaseStatus { get { return ReleaseStatus.ReleaseCandidate; } }
        public virtual string Company { get { return "TorbeTra Software"; } }


        #region Properties
        public System.Timers.Timer Timer
        {
            get
            {
                return mTimer;
            }
        }

        public virtual double Interval
        {
            // 12 × 60 × 60 × 1000 = 43,200,000 ms. The constructor reads it once, so an override
            // must return a constant that does not depend on derived fields.
            get { return 12.0 * 60.0 * 60.0 * 1000.0; }//12 hours in milliseconds.
        }

        public ExecContext ExecContext
        {
            get
            {
                return mExecContext;
            }
        }

        public System.Diagnostics.TraceLevel TraceLevel
        {
            get
            {
                return mTraceLevel;
            }
            set
            {
                mTraceLevel = value;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The timer is created and wired here but only starts in OnStart, and only when
        /// EnableTimer is still true. The trace level defaults to Verbose, so every tick is logged.
        /// </summary>
        public CustomWindowsService()
        {
            mExecContext = new ExecContext();
            EnableTimer = true;
            
            mTimer = new System.Timers.Timer();
            mTimer.Interval = this.Interval;
            mTimer.Elapsed += new ElapsedEventHandler(mTimer_Elapsed);

            mTraceLevel = TraceLevel.Verbose;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && mTimer != null)
            {
                mTimer.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Event and Event Handlers
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so OnTimerTick overrides run
        /// off the service's main thread.
        /// </summary>
        void mTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if(TraceLevel == TraceLevel.Verbose)
                AddToEventLog("Doing work...");
            OnTimerTick(e);
        }
        #endregion

        #region Methods
        protected virtual void OnTimerTick(ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// An exception from OnStart1 is logged to both logs and swallowed. The service still
        /// reports as started, and the timer still starts.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            AddToEventLog("Starting the service...");
            try
            {
                OnStart1(args);
            }
            catch (Exception x)
            {
                string lMessage = String.Format("Failed to start service: {0}", x.Message);
                AddToEventLog(lMessage);
                ExecContext.AddToTorbeTraInternalEventLog(lMessage);
            }
            //timer starts loop when stopped or started.
            if(EnableTimer)
                mTimer.Start();
        }

        protected virtual void OnStart1(string[] args)
        {
        }

        /// <summary>
        /// OnStop1 runs before the timer is stopped, so a tick may still arrive while it runs.
        /// </summary>
        protected override void OnStop()
        {
            AddToEventLog("Stopping the service...");
            OnStop1();
            if (EnableTimer && mTimer != null)
                mTimer.Stop();
        }

        protected virtual void OnStop1()
        {
        }

        protected virtual void InitShared()
        {
        }

        /// <summary>
        /// The paths, registry and globals are set before InitShared so that an override can use
        /// them. ServiceBase.Run then blocks until the service stops.
        /// </summary>
        protected void StartUpShared()
        {
            smShared = this;
            System.Reflection.Assembly exe = System.Reflection.Assembly.GetExecutingAssembly();
            Url.ExecutablePath = new Url(exe.Location);
            Url.StartupPath = new Url(exe.Location).ToFolder();
            // Per-user data goes to ApplicationData\Company\WindowsServices\RegistryRoot, and
            // machine-wide data goes to the same tail under CommonApplicationData.
            Url lApplicationData = new Url(System.Environment.SpecialFolder.ApplicationData);
            lApplicationData.AppendFolder(Company);
            lApplicationData.AppendFolder("WindowsServices");
            lApplicationData.AppendFolder(RegistryRoot);
            Url.UserApplicationDataPath = lApplicationData;

            Url.UserDocumentsPath = new Url(System.Environment.SpecialFolder.Personal);

            Url lInstalledApplicationDataPath = new Url(System.Environment.SpecialFolder.CommonApplicationData);
            lInstalledApplicationDataPath.AppendFolder(Company);
            lInstalledApplicationDataPath.AppendFolder("WindowsServices");
            lInstalledApplicationDataPath.AppendFolder(RegistryRoot);
            Url.CommonApplicationDataPath = lInstalledApplicationDataPath;

            // Both temp paths sit under the user temp folder: Company alone, then
            // Company\RegistryRoot.
            Url.CompanyTempPath = Url.UserTempPath.AddFolder(Company);
            Url.ApplicationTempPath = Url.UserTempPath.AddFolder(Company).AddFolder(RegistryRoot);
            // Builds the registry root CurrentUser\Software\Company\WindowsServices\RegistryRoot
            // for Registry.Shared.
            PropertyPath pp = new PropertyPath();
            pp.Add("CurrentUser");
            pp.Add("Software");
            pp.Add(Company);
            pp.Add("WindowsServices");
            pp.Add(RegistryRoot);
            Registry.Shared = new Registry(pp);
            GlobalVariables.ProgramTitle = Title;
            GlobalVariables.Company = Company;
            GlobalVariables.ReleaseStatus = ReleaseStatus;
            // The service name must match the name the installer registered, which is why both
            // come from Title.
            this.ServiceName = Title;
            InitShared();
            AddToEventLog("Initializing service...");
            ServiceBase.Run(new ServiceBase[] { this });
        }

        /// <summary>
        /// Creates the event source on first use, in a log named after Company. Any failure, such
        /// as lacking rights to create the source, is swallowed, so logging never throws to the
        /// caller.
        /// </summary>
        protected void AddToEventLog(string message)
        {
            try
            {
                if (!EventLog.SourceExists(Title))
                    EventLog.CreateEventSource(Title, Company);
                EventLog.WriteEntry(this.Title, message);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
