using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace MultiCamClient.Tests
{
    /// <summary>
    /// Starts each test with no saved settings and no captured stills, and finds the program's
    /// controls by the names its designer code gives them.
    /// </summary>
    public abstract class FormTestBase
    {
        protected static readonly string SettingDirectory = Path.Combine(Application.StartupPath, "setting");
        protected static readonly string CaptureDirectory = Path.Combine(Application.StartupPath, "capture");

        [SetUp]
        public void ClearSavedState()
        {
            foreach (string file in Directory.GetFiles(SettingDirectory)) File.Delete(file);
            if (Directory.Exists(CaptureDirectory)) Directory.Delete(CaptureDirectory, true);
        }

        protected static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true)[0];
        }

        protected static MainForm OpenForm()
        {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        protected static string Log(MainForm form)
        {
            return Find<TextBox>(form, "textBoxMessage").Text;
        }

        /// <summary> Pumps the form's messages until the condition holds or 10 seconds pass. </summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
