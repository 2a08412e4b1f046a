/*
 * xUnit tests that call each control helper from a worker thread and then check the control's
 * properties on the test thread. xUnit makes a new instance per test, so the form and the status
 * strip with its two named items are fresh each time. OnWorker adds the control to that form,
 * shows it, waits for the worker and rethrows any error, so that Assert.Throws and ErrorOf can see
 * it. The last test pins the exact error texts for a wrong control, a wrong item type and an item
 * from another strip.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Helpers = JALRATIX.KBusTool.Common.Delegate.Control;

namespace JALRATIX.Tests
{
    public class ControlHelperTests : IDisposable
    {
        readonly Form form = new Form();
        /// <summary>
        /// The items are named because the error for an item that is not in the strip quotes its
        /// Name.
        /// </summary>
        readonly ToolStripStatusLabel statusLabel = new ToolStripStatusLabel { Name = "statusLabel" };
        readonly ToolStripProgressBar statusProgress = new ToolStripProgressBar { Name = "statusProgress" };
        readonly StatusStrip status = new StatusStrip { Name = "status" };

        public ControlHelperTests()
        {
            status.Items.AddRange(new ToolStripItem[] { statusLabel, statusProgress });
            form.Controls.Add(status);
        }

        /// <summary>
        /// Shows the form with the control, then makes the call on a worker thread while this
        /// thread pumps messages, so the helper goes through Control.Invoke. Rethrows its error.
        /// </summary>
        T OnWorker<T>(T control, Action<T> call) where T : Control
        {
            if (control != status) form.Controls.Add(control);
            // Showing the form gives the control a window handle, which the helper's Invoke needs.
            form.Show();
            Ui.Pump(50);
            Exception error = null;
            var worker = new Thread(() =>
            {
                // The error is caught on the worker because an uncaught exception on this thread
                // would end the process instead of failing the test.
                try { call(control); }
                catch (Exception e) { error = e; }
            });
            worker.Start();
            // The worker waits in Invoke until this thread handles the message, so this thread
            // must keep pumping; the assertion requires the worker to end within the 5000 limit.
            Assert.True(Ui.PumpUntil(() => !worker.IsAlive, 5000));
            // Rethrowing with throw error resets the stack trace but keeps the type and message,
            // which are all the tests check.
            if (error != null) throw error;
            return control;
        }

        static string ErrorOf(Action call)
        {
            // Assert.Throws<Exception> passes only for exactly System.Exception, so the helpers'
            // errors must be that type and not a subclass.
            return Assert.Throws<Exception>(call).Message;
        }

        [Fact]
        public void ButtonSetters()
        {
            var image = new Bitmap(4, 4);
            Button button = OnWorker(new Button(), b =>
            {
                // An int is accepted and shown as its text, so "42" is expected.
                Helpers.Button.SetText(b, 42);
                // The string "False" is taken as false.
                Helpers.Button.SetEnable(b, "False");
                Helpers.Button.SetForeColor(b, Color.Red);
                Helpers.Button.SetImage(b, image);
            });
            Assert.Equal("42", button.Text);
            Assert.False(button.Enabled);
            Assert.Equal(Color.Red, button.ForeColor);
            Assert.Same(image, button.Image);
        }

        [Fact]
        public void TextBoxAndLabelSetText()
        {
            Assert.Equal("typed", OnWorker(new TextBox(), t => Helpers.TextBox.SetText(t, "typed")).Text);
            Assert.Equal("shown", OnWorker(new Label(), l => Helpers.Lable.SetText(l, "shown")).Text);
        }

        [Fact]
        public void TableLayoutPanelSetVisible()
        {
            Assert.False(OnWorker(new TableLayoutPanel(), t => Helpers.TableLayoutPanel.SetVisible(t, 0)).Visible);
        }

        [Fact]
        public void StatusStripSetsItsItems()
        {
            // status is already on the form from the constructor, which is why OnWorker compares
            // the control against it.
            OnWorker(status, s =>
            {
                Helpers.StatusStrip.SetStatusLabelText(s, statusLabel, "ready");
                Helpers.StatusStrip.SetStatusLabelForeColor(s, statusLabel, Color.Blue);
                Helpers.StatusStrip.SetStatusLabelVisible(s, statusLabel, false);
                Helpers.StatusStrip.SetProgressBarValue(s, statusProgress, 60);
                Helpers.StatusStrip.SetProgressBarVisible(s, statusProgress, false);
            });
            Assert.Equal("ready", statusLabel.Text);
            Assert.Equal(Color.Blue, statusLabel.ForeColor);
            Assert.False(statusLabel.Visible);
            Assert.Equal(60, statusProgress.Value);
            Assert.False(statusProgress.Visible);
        }

        [Fact]
        public void TabControlEnableAddAndRemovePages()
        {
            var kept = new TabPage("kept");
            var removed = new TabPage("removed");
            TabControl tabs = OnWorker(new TabControl(), t =>
            {
                Helpers.TabControl.SetEnable(t, false);
                Helpers.TabControl.AddTabPage(t, kept);
                Helpers.TabControl.AddTabPage(t, removed);
                Helpers.TabControl.RemoveTabPage(t, removed);
            });
            Assert.False(tabs.Enabled);
            // Removing the second page after adding both leaves only kept.
            Assert.Equal(new[] { kept }, tabs.TabPages.Cast<TabPage>());
        }

        [Fact]
        public void ListViewEnableAddItemAndSetSubitem()
        {
            ListView list = OnWorker(new ListView(), l =>
            {
                Helpers.ListView.SetEnable(l, false);
                Helpers.ListView.AddListViewItem(l, new ListViewItem(new[] { "item", "old" }));
                // "(0,1)" addresses row 0, subitem 1, replacing "old".
                Helpers.ListView.SetSubItemsText(l, "(0,1)", "new");
            });
            Assert.False(list.Enabled);
            Assert.Equal("item", list.Items[0].Text);
            Assert.Equal("new", list.Items[0].SubItems[1].Text);
            // A key with no subitem part throws, and the earlier text stays as it was.
            Assert.Throws<Exception>(() => OnWorker(list, l => Helpers.ListView.SetSubItemsText(l, "(0)", "x")));
            Assert.Equal("new", list.Items[0].SubItems[1].Text);
        }

        [Fact]
        public void ProgressBarBoundsAndValue()
        {
            ProgressBar bar = OnWorker(new ProgressBar(), p =>
            {
                Helpers.ProgressBar.SetMaximum(p, 200);
                Helpers.ProgressBar.SetMinimum(p, 10);
                Helpers.ProgressBar.SetValue(p, 150);
            });
            Assert.Equal(new[] { 10, 200, 150 }, new[] { bar.Minimum, bar.Maximum, bar.Value });
            // 201 is above the new maximum of 200, so the call throws and Value stays 150.
            Assert.Throws<Exception>(() => OnWorker(bar, p => Helpers.ProgressBar.SetValue(p, 201)));
            Assert.Equal(150, bar.Value);
        }

        [Fact]
        public void WrongControlsGiveTheirMessages()
        {
            var textBox = new TextBox();
            Assert.Equal("错误：只能委托调用[System.Windows.Forms.Button]类型的对象",
                ErrorOf(() => OnWorker(textBox, t => Helpers.Button.SetText(t, "x"))));
            Assert.Equal("错误：只能委托调用[System.Windows.Forms.StatusStrip]类型的对象",
                ErrorOf(() => OnWorker(textBox, t => Helpers.StatusStrip.SetStatusLabelText(t, statusLabel, "x"))));
            // The progress item given where a label is expected fails on its type, even though it
            // belongs to the strip.
            Assert.Equal("错误：只能委托调用[System.Windows.Forms.ToolStripStatusLabel]类型的对象",
                ErrorOf(() => OnWorker(status, s => Helpers.StatusStrip.SetStatusLabelText(s, statusProgress, "x"))));
            Assert.Equal("错误：只能委托调用[System.Windows.Forms.ToolStripProgressBar]类型的对象",
                ErrorOf(() => OnWorker(status, s => Helpers.StatusStrip.SetProgressBarValue(s, statusLabel, 1))));
            var stranger = new ToolStripStatusLabel { Name = "stranger" };
            // stranger has the right type but is not one of status's items; only the part of the
            // message that names it is checked.
            Assert.Contains("[stranger]不属于",
                ErrorOf(() => OnWorker(status, s => Helpers.StatusStrip.SetStatusLabelText(s, stranger, "x"))));
        }

        public void Dispose()
        {
            // This runs after every test, because xUnit disposes each test's instance.
            form.Close();
            form.Dispose();
        }
    }
}
