using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the next modal form of type T that the code under test opens, on whatever thread
    /// it runs: a watcher thread finds the form and runs the answer on the form's own thread.
    /// </summary>
    public static class DialogAnswer
    {
        public static void Next<T>(Action<T> answer) where T : Form => Next(f => f is T, f => answer((T)f));

        /// <summary>Types path into the next open or save file dialog and confirms it.</summary>
        public static void File(string path) => Next(f => f.GetType().FullName.Contains("DialogForm"), f =>
        {
            f.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = path;
            f.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        });

        /// <summary>Hands the next message box to read, then closes it.</summary>
        public static void MessageBox(Action<Form> read) => Next(f => f.GetType().Name.Contains("MessageBox"), f => { read(f); f.Close(); });

        /// <summary>
        /// Waits for a matching visible form, then answers it on its own thread, again every
        /// half second while it stays open (a form can still be setting itself up at first).
        /// </summary>
        private static void Next(Func<Form, bool> match, Action<Form> answer)
        {
            Thread t = new Thread(() =>
            {
                Form f = null;
                for (int i = 0; i < 400 && f == null; i++)
                {
                    Thread.Sleep(50);
                    f = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(x => match(x) && x.Visible && x.IsHandleCreated);
                }
                for (int i = 0; f != null && i < 40; i++)
                {
                    Thread.Sleep(200);
                    try
                    {
                        if (f.IsDisposed || !(bool)f.Invoke(new Func<bool>(() => f.Visible)))
                            return;
                        f.Invoke(new Action(() => answer(f)));
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Thread.Sleep(300);
                }
            }) { IsBackground = true };
            t.Start();
        }
    }
}
