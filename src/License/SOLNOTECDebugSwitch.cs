using System;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    ///  Debug switch for an assembly. It is on when requested at start,
    ///  or when either the flag file named after the assembly or the shared flag file is set.
    ///  Logging is started while the switch is on.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool>                     onChanged;                                              // Called on switch change only
        public Action<string, Exception>        onException;
        public Action<string>                   onConsole;

        private bool                            state = false;                                          // Off by default
        private SOLNOTECLogger                     logger = new SOLNOTECLogger();
        private Assembly                        assembly;
        private string                          module;
        private bool                            atStart;
        private SOLNOTECFileFlag                   file;                                                   // Named after the assembly
        private SOLNOTECFileFlag                   sys;                                                    // Shared by all assemblies
        private string                          driver = @"0.0.0";

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            this.atStart = atStart;
            // Sets state directly rather than through update, so no console line or onChanged is
            // raised for the initial state.
            this.setState(atStart);
            if (isOn)
                onLogging();
        }

        // Properties
        public SOLNOTECLogger Logger { get { return logger; } }
        private void setLogger(SOLNOTECLogger v) { logger = v; }

        public bool isOn { get { return this.state; } }
        private void setState(bool v) { this.state = v; }

        public string driverVersion { get { return this.driver; } }
        private void setDriverVersion(string v) { driver = v; }

        /// <summary>
        ///  Release resources
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke(@"SOLNOTECDebugSwitch.Dispose");
            // Flags are null if Start never ran, hence the null checks.
            this.file?.Dispose();
            this.sys?.Dispose();
            this.Logger?.Stop();
        }

        /// <summary>
        ///  Assembly will be known
        /// </summary>
        public void Start()
        {
            // Assembly will never change once loaded, so extract driver and license names
            var filePrefix = this.assembly.GetName().Name;
            // An empty version falls back to 0.0.0 so console lines always carry a version.
            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(this.assembly));
            if (this.driverVersion == string.Empty)
                setDriverVersion(@"0.0.0");

            this.onConsole?.Invoke(@"SOLNOTECDebugSwitch.Start license=" + filePrefix);

            if (this.atStart)
                CrestronConsole.PrintLine(this.module + @" " + this.driverVersion + @" app " + @"progdebug on");

            file = new SOLNOTECFileFlag(@"\user\", filePrefix);

            sys = new SOLNOTECFileFlag(@"\user\", @"progdebug");

            // Both flags share the same handlers, so a change to either one re-evaluates the whole
            // switch.
            foreach (var b in new SOLNOTECFileFlag[] { this.file, this.sys })
            {
                b.onException = bubbleException;
                b.onChanged = fileChanged;
                b.Start();
            }
        }

        /// <summary>
        ///  Expose logging to aid debugging
        /// </summary>
        public void Log(string message)
        {
            Logger.Log(message);
        }

        /// <summary>
        ///  Manage debug on/off
        /// </summary>
        private void update()
        {
            onConsole?.Invoke(@"SOLNOTECDebugSwitch.onChanged");

            // Flags are null until Start runs, and comparing with true counts them as unset. Once
            // atStart is true the switch never turns off.
            var state =
                atStart ||
                true == this.file?.isSet ||
                true == this.sys?.isSet;

            // Only a real change prints, switches logging and raises onChanged. Repeated flag
            // events with the same result are ignored.
            if (state == this.isOn)
                return;

            CrestronConsole.PrintLine(this.module + @" " + this.driverVersion + @" app " + (state ? "progdebug on" : "progdebug off"));

            // State is stored before logging and onChanged run, so handlers reading isOn see the
            // new value.
            setState(state);

            // Start logging when switched on, stop it when switched off
            if (state)
                onLogging();
            else
                Logger.Stop();

            // Tell the module of a change in state
            onChanged?.Invoke(state);
        }

        // Start logging and route its messages to the console
        private void onLogging()
        {
            Logger.Start();

            // Assigned only when empty, so a display handler set elsewhere is kept. The overload
            // matching the delegate type is picked.
            if (Logger.displayMessage == null)
                Logger.displayMessage = onLogging;
        }

        // Bubble
        private void bubbleException(string text, Exception Ex)
        {
            onException?.Invoke(text, Ex);
        }

        // Called whenever one of the flag files changes
        private void fileChanged(bool isSet)
        {
            // The argument is ignored because the other flag may still be set, so update reads
            // both.
            update();
        }

        // Display the message text to the console (called from Logger)
        private void onLogging(string text)
        {
            CrestronConsole.PrintLine(this.module + @" " + text);
        }
    }
}
