/*
 * Holds a Word add-in's startup and shutdown handlers, both of which have empty bodies.
 */
using System;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using MSWord = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Startup runs no code.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e) { }
        /// <summary>
        /// Shutdown releases nothing.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e) { }
    }
}
