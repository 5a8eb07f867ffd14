using System;
using System.Linq;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Answers the next modal form of type T that the code under test opens on this thread: a
    /// timer of this thread's message loop finds it, fills it and clicks through it.
    /// </summary>
    public static class DialogAnswer
    {
        public static void Next<T>(Action<T> answer) where T : Form
        {
            Timer t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                t.Stop();
                t.Dispose();
                answer(f);
            };
            t.Start();
        }
    }
}
