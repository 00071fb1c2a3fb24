using System;
using System.Windows.Forms;

namespace DBControl
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks in the form's message loop; the process ends only when this form really
            // closes.
            Application.Run(new frmDBAdmin());
        }
    }
}
