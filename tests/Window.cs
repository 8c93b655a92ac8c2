using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OfflineApplication.DbCreatorApp;

namespace DbCreatorApp.Tests
{
    /// <summary>
    /// Drives MainForm through its own handlers, as a user's clicks do, and answers the message
    /// boxes they open (Yes where it is asked, OK otherwise), keeping "caption: text" of each.
    /// Under Mono a message box is a Form listed in Application.OpenForms.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        private readonly MainForm _form = new MainForm();

        public string ConnectionString
        {
            get { return Field<TextBox>("_connectionStringTextBox").Text; }
            set { Field<TextBox>("_connectionStringTextBox").Text = value; }
        }

        public void PickType(int index)
        {
            Field<ComboBox>("_dbTypeComboBox").SelectedIndex = index;
        }

        /// <summary>
        /// Calls the handler, then waits until its worker, if one started, unlocks the form.
        /// </summary>
        public List<string> Click(string handler)
        {
            var boxes = new List<string>();
            var answered = new HashSet<Form>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) => Answer(boxes, answered);
                timer.Start();
                typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                                .Invoke(_form, new object[] { _form, EventArgs.Empty });
                DateTime deadline = DateTime.Now.AddMinutes(1);
                while (!Field<Button>("_createButton").Enabled && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            return boxes;
        }

        private void Answer(List<string> boxes, HashSet<Form> answered)
        {
            Form[] forms;
            try
            {
                forms = Application.OpenForms.Cast<Form>().ToArray();
            }
            catch (InvalidOperationException)
            {
                return; // A box opened or closed meanwhile: the next tick looks again.
            }
            foreach (Form box in forms.Where(form => form != _form && answered.Add(form)))
            {
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                boxes.Add(box.Text + ": " + text);
                DialogResult answer = text.EndsWith("Продолжить?") ? DialogResult.Yes : DialogResult.OK;
                Action close = () => box.DialogResult = answer;
                if (box.InvokeRequired)
                {
                    box.BeginInvoke(close);
                }
                else
                {
                    close();
                }
            }
        }

        private T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        public void Dispose()
        {
            _form.Dispose();
        }
    }
}
