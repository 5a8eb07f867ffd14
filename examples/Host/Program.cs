using System;
using System.Windows.Forms;
using libInterface;
using libSmartCard.UI;

namespace Host
{
    public static class Program
    {
        /// <summary>Starts the example host; "en" as argument switches the texts to English.</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            MainForm form = new MainForm(args.Length > 0 && args[0] == "en" ? Languages.English : Languages.German);
            if (form.Card == null)
                showMessage.Error(Codes.ReaderNotConnected);
            Application.Run(form);
        }
    }
}
