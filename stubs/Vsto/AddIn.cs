// Stands in for the VSTO runtime's add-in base (Microsoft.Office.Tools.AddInBase) and the Word application factory
// (Microsoft.Office.Tools.Word.ApplicationFactory): only what the add-in's designer part calls, plus the host's entry points.
using System;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools
{
    public class AddInBase
    {
        private readonly IServiceProvider serviceProvider;

        protected AddInBase(Word.ApplicationFactory factory, IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        /// <summary>The host's object of the given type, as its service provider hands it out.</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            return (T)serviceProvider.GetService(type);
        }

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() { Startup?.Invoke(this, EventArgs.Empty); }
        protected virtual void OnShutdown() { Shutdown?.Invoke(this, EventArgs.Empty); }
        protected virtual IRibbonExtension[] CreateRibbonObjects() { return new IRibbonExtension[0]; }

        // Host-only surface (the runtime's calls into the add-in); the add-in itself uses none of it.
        public void HostStart() { Initialize(); FinishInitialization(); }
        public IRibbonExtension[] HostCreateRibbons() { return CreateRibbonObjects(); }
        public void HostShutdown() { OnShutdown(); }
    }
}

namespace Microsoft.Office.Tools.Word
{
    public class ApplicationFactory
    {
        private readonly RibbonFactory ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() { return ribbonFactory; }
    }
}
