// Stands in for Word's window: the add-in's ribbon tabs with their groups and buttons, the active document's text, and Save.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace WordHost
{
    public sealed class HostForm : Form
    {
        private readonly LoadedAddIn loaded;
        private readonly List<KeyValuePair<RibbonButton, Button>> buttons = new List<KeyValuePair<RibbonButton, Button>>();
        private readonly ToolTip tips = new ToolTip { ShowAlways = true };
        /// <summary>
        /// The document's text is shown here read-only and without formatting, while Word's window
        /// lets the user edit it.
        /// </summary>
        private readonly TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };

        public HostForm(LoadedAddIn loaded)
        {
            this.loaded = loaded;
            Text = "WordHost";
            Size = new Size(1400, 700);
            var tabs = new TabControl { Dock = DockStyle.Top, Height = 320 };
            foreach (RibbonTab tab in loaded.Ribbons.SelectMany(r => r.Tabs))
            {
                var page = new TabPage(tab.Label);
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
                foreach (RibbonGroup group in tab.Groups)
                {
                    var box = new GroupBox { Text = group.Label, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    var cells = new FlowLayoutPanel { Location = new Point(3, 18), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
                    // Only RibbonButton items are shown in this stub, while Word also draws a
                    // group's other controls, such as toggle buttons and drop-downs.
                    foreach (RibbonButton rb in group.Items.OfType<RibbonButton>()) cells.Controls.Add(MakeButton(rb));
                    box.Controls.Add(cells);
                    row.Controls.Add(box);
                }
                page.Controls.Add(row);
                tabs.TabPages.Add(page);
            }
            var save = new Button { Text = "Save", Dock = DockStyle.Bottom };
            save.Click += (s, e) => Run(Save);
            Controls.Add(text);
            Controls.Add(save);
            Controls.Add(tabs);
            ShowState();
            FormClosed += (s, e) => loaded.AddIn.HostShutdown();
        }

        private Button MakeButton(RibbonButton rb)
        {
            var b = new Button { Size = new Size(84, 100), TextImageRelation = TextImageRelation.ImageAboveText };
            b.Click += (s, e) => Run(rb.PerformClick);
            if (rb.ShowImage && rb.Image != null)
            {
                // The image in a grey frame, so that a blank placeholder still shows where it sits.
                var image = new Bitmap(rb.Image, 32, 32);
                using (var g = Graphics.FromImage(image)) g.DrawRectangle(Pens.Gray, 0, 0, 31, 31);
                b.Image = image;
            }
            // Only the SuperTip is shown as the tooltip here, while Word shows the ScreenTip as
            // the tip's heading above it.
            tips.SetToolTip(b, rb.SuperTip);
            buttons.Add(new KeyValuePair<RibbonButton, Button>(rb, b));
            return b;
        }

        /// <summary>Runs a press, then shows the labels, enabled states and text it leaves; an exception from the add-in is shown, not fatal.</summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.ToString(), "WordHost"); }
            ShowState();
        }

        private void ShowState()
        {
            foreach (var pair in buttons)
            {
                pair.Value.Text = pair.Key.Label;
                pair.Value.Enabled = pair.Key.Enabled;
            }
            var app = loaded.Application;
            text.Text = app.Documents.Count == 0 ? "" : app.ActiveDocument.Content.Text.Replace("\r", Environment.NewLine);
            text.Select(0, 0);
        }

        private void Save()
        {
            var doc = loaded.Application.ActiveDocument;
            if (!string.IsNullOrEmpty(doc.Path)) { doc.Save(); return; }
            using (var dialog = new SaveFileDialog { Filter = "Word (*.docx)|*.docx" })
                if (dialog.ShowDialog(this) == DialogResult.OK) doc.SaveAs2(dialog.FileName);
        }

        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new HostForm(AddInHost.Load(args.Length > 0 ? args[0] : null)));
        }
    }
}
