using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MimeRex.Tests
{
    /// <summary>Drives the real MainForm on a UI thread of its own, the way a user's keys and clicks reach it.</summary>
    sealed class WindowDriver
    {
        public readonly MainForm Form;
        public readonly DarkCategoryList Categories;
        public readonly DarkListView Table;
        public readonly CueTextBox Find;
        public readonly ListBox Log;

        WindowDriver(MainForm form)
        {
            Form = form;
            var all = Descendants(form).ToList();
            Categories = all.OfType<DarkCategoryList>().Single();
            Table = all.OfType<DarkListView>().Single();
            Find = all.OfType<CueTextBox>().Single();
            Log = all.OfType<ListBox>().Single(l => !(l is DarkCategoryList));
        }

        /// <summary>Opens the window on the sample machine, waits for the first scan and runs <paramref name="body"/> on its thread.</summary>
        public static void Run(Action<WindowDriver> body)
        {
            TestMachine.Use(TestMachine.Sample);
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new MainForm())
                    {
                        form.Show();
                        var driver = new WindowDriver(form);
                        driver.WaitFor(() => driver.LogLines.Any(l => l.Contains("Scan finished")));
                        body(driver);
                    }
                }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        static IEnumerable<Control> Descendants(Control parent)
            => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        public List<string> LogLines => Log.Items.Cast<object>().Select(o => o.ToString()).ToList();

        public string LastLog => LogLines.Last().Substring(10);      // without the "HH:mm:ss  " stamp

        public Button Button(string text) => Descendants(Form).OfType<Button>().Single(b => b.Text == text);

        public List<string> Column(int i) => Table.Items.Cast<ListViewItem>().Select(item => item.SubItems[i].Text).ToList();

        public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the window did not get there in 30 s");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>A key press as the control's KeyDown handlers see it.</summary>
        public void Key(Control target, Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(target, new object[] { new KeyEventArgs(keys) });
            Application.DoEvents();
        }

        /// <summary>A key the window catches before any control, as F1.</summary>
        public void CommandKey(Keys keys)
        {
            typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Form, new object[] { new Message(), keys });
        }

        public void RightClick(Control target, System.Drawing.Point at)
        {
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(target, new object[] { new MouseEventArgs(MouseButtons.Right, 1, at.X, at.Y, 0) });
            Application.DoEvents();
        }

        /// <summary>
        /// Runs <paramref name="open"/>, which shows a modal window; <paramref name="answer"/> is given every
        /// other window that opens meanwhile, until none is left.
        /// </summary>
        public void WithDialogs(Action open, Action<Form> answer)
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    foreach (Form other in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToList())
                        answer(other);
                };
                timer.Start();
                open();
            }
            Application.DoEvents();
        }
    }
}
