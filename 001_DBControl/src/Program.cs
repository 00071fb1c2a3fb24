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
            frmDBAdmin lfrmDBAdmin = new frmDBAdmin();
            // 窗体加载时即隐藏到托盘并去掉任务栏按钮；先设好该值，避免 Mono 在加载过程中因改变
            // ShowInTaskbar 重建窗口句柄而卡住（Windows 上效果相同）。
            lfrmDBAdmin.ShowInTaskbar = false;
            Application.Run(lfrmDBAdmin);
        }
    }
}
