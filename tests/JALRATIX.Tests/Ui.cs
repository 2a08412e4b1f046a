using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JALRATIX.Tests
{
    /// <summary>
    /// Drives a shown form as a user does: finds controls by name, pumps messages with bounded
    /// waits, and answers the dialogs that open (message boxes and the open-file dialog).
    /// </summary>
    sealed class Ui : IDisposable
    {
        public readonly Form Form;
        /// <summary>The text of every message box shown so far, in order.</summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>The path typed into the next open-file dialog.</summary>
        public string FileToOpen;
        readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };

        public Ui(Form form)
        {
            Form = form;
            answerer.Tick += (s, e) => AnswerDialogs();
            answerer.Start();
            form.Show();
            Pump(200);
        }

        public T Find<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        public void Click(string name)
        {
            Find<Button>(name).PerformClick();
        }

        public static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static void Pump(int milliseconds)
        {
            PumpUntil(() => false, milliseconds);
        }

        /// <summary>Waits until a message box with this text has been shown and answered.</summary>
        public bool WaitMessage(string text, int milliseconds)
        {
            return PumpUntil(() => Messages.Contains(text), milliseconds);
        }

        // Runs on the UI thread, also inside the modal loop of an open dialog.
        void AnswerDialogs()
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
            {
                if (dialog == Form || !dialog.Visible) continue;
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(dialog));
                    dialog.Controls.OfType<Button>().First().PerformClick();
                }
                else if (FileToOpen != null)
                {
                    dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = FileToOpen;
                    FileToOpen = null;
                    dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
                }
            }
        }

        public void Dispose()
        {
            answerer.Dispose();
            Form.Close();
            Form.Dispose();
            Pump(50);
        }
    }
}
