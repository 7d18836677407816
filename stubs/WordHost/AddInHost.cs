// Stands in for Word and the VSTO runtime starting the add-in: opens the document, then runs the add-in's designer
// startup (constructor, Initialize, Startup), creates its ribbons and raises their Load, as Word does on start.
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;

namespace WordHost
{
    /// <summary>What one start loaded.</summary>
    public sealed class LoadedAddIn
    {
        public Word.Application Application { get; internal set; }
        public WordAddIn2.ThisAddIn AddIn { get; internal set; }
        public IList<RibbonBase> Ribbons { get; internal set; }
    }

    public static class AddInHost
    {
        /// <summary>Opens docxPath (a new document when null) and loads the add-in over it.</summary>
        public static LoadedAddIn Load(string docxPath)
        {
            Word.Application app = new WordStandIn.WordApplication();
            if (docxPath == null) app.Documents.Add();
            else app.Documents.Open(docxPath);

            var services = new ServiceContainer();
            services.AddService(typeof(Word.Application), app);
            var addIn = new WordAddIn2.ThisAddIn(new Microsoft.Office.Tools.Word.ApplicationFactory(), services);
            addIn.HostStart();
            var ribbons = addIn.HostCreateRibbons().OfType<RibbonBase>().ToList();
            foreach (RibbonBase ribbon in ribbons) ribbon.RaiseLoad();
            return new LoadedAddIn { Application = app, AddIn = addIn, Ribbons = ribbons };
        }
    }
}
