// A worker thread sets one control of each kind through the helpers in
// JALRATIX.KBusTool.Common.Delegate.Control, then tries one call with a control of the wrong
// type; the program prints what each control then shows and the error message, and closes.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Helpers = JALRATIX.KBusTool.Common.Delegate.Control;

/// <summary>
/// Builds a form with one control of each kind, and once it is shown starts a worker thread that
/// changes every control only through the helper calls, so each change has to cross to the UI
/// thread. The worker then reads the results back inside form.Invoke, where reading on the UI
/// thread is allowed, prints them and closes the form, which ends Application.Run.
/// </summary>
static class ControlExample
{
    [STAThread]
    static void Main()
    {
        var form = new Form { Text = "Control helpers", Height = 480 };
        var button = new Button { Text = "Button" };
        var textBox = new TextBox { Top = 30 };
        var label = new Label { Top = 60 };
        var table = new TableLayoutPanel { Top = 90, Height = 20 };
        var statusLabel = new ToolStripStatusLabel { Name = "statusLabel" };
        var statusProgress = new ToolStripProgressBar { Name = "statusProgress" };
        var status = new StatusStrip();
        // Both items are put in the strip because the StatusStrip helpers take the strip and the
        // item together.
        status.Items.AddRange(new ToolStripItem[] { statusLabel, statusProgress });
        var tabs = new TabControl { Top = 120, Height = 60 };
        // The page is not in tabs yet; AddTabPage on the worker makes it page 0, which is the page
        // the output reads.
        var page = new TabPage("Added page");
        var list = new ListView { Top = 190, View = View.Details };
        list.Columns.Add("Item");
        list.Columns.Add("Subitem");
        // One row of two cells exists from the start, so "(0,1)", row 0 cell 1, names a subitem
        // that is there.
        list.Items.Add(new ListViewItem(new[] { "item", "subitem" }));
        var progress = new ProgressBar { Top = 300 };
        form.Controls.AddRange(new Control[] { button, textBox, label, table, status, tabs, list, progress });

        // Starting the worker on Shown, not before Run, means the form's handle exists when the
        // helpers invoke onto it.
        form.Shown += (sender, e) => new Thread(() =>
        {
            Helpers.Button.SetText(button, "Pressed");
            Helpers.Button.SetForeColor(button, Color.Red);
            Helpers.TextBox.SetText(textBox, "typed by the worker");
            Helpers.Lable.SetText(label, "label text");
            Helpers.TableLayoutPanel.SetVisible(table, false);
            Helpers.StatusStrip.SetStatusLabelText(status, statusLabel, "ready");
            Helpers.StatusStrip.SetProgressBarValue(status, statusProgress, 60);
            Helpers.TabControl.AddTabPage(tabs, page);
            Helpers.ListView.SetSubItemsText(list, "(0,1)", "changed");
            // The maximum is raised first, because 150 is above the default maximum of 100.
            Helpers.ProgressBar.SetMaximum(progress, 200);
            Helpers.ProgressBar.SetValue(progress, 150);
            string wrongType;
            try
            {
                // A TextBox given to a Button helper throws; wrongType keeps "(none)" only if no
                // error comes.
                Helpers.Button.SetText(textBox, "not a button");
                wrongType = "(none)";
            }
            catch (Exception error)
            {
                wrongType = error.Message;
            }
            // Invoke blocks the worker until the printing and Close have run on the UI thread.
            form.Invoke((Action)(() =>
            {
                Console.WriteLine("Button: {0}, {1}", button.Text, button.ForeColor.Name);
                Console.WriteLine("TextBox: {0}", textBox.Text);
                Console.WriteLine("Label: {0}", label.Text);
                Console.WriteLine("TableLayoutPanel visible: {0}", table.Visible);
                Console.WriteLine("StatusStrip: {0}, progress {1}", statusLabel.Text, statusProgress.Value);
                Console.WriteLine("TabControl page: {0}", tabs.TabPages[0].Text);
                Console.WriteLine("ListView subitem: {0}", list.Items[0].SubItems[1].Text);
                Console.WriteLine("ProgressBar: {0} of {1}", progress.Value, progress.Maximum);
                Console.WriteLine("Wrong type: {0}", wrongType);
                form.Close();
            }));
        }).Start();
        Application.Run(form);
    }
}
