/*
 * Starts the Windows Forms loop with the database admin form. A subclass of that form lets the
 * form's Load logic run only once per process. Load starts the database server, so the server is
 * started a single time.
 */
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
            frmDBAdmin lfrmDBAdmin = new frmDBAdminLoadOnce();
            // 窗体加载时即隐藏到托盘并去掉任务栏按钮；先设好该值，避免 Mono 在加载过程中因改变
            // ShowInTaskbar 重建窗口句柄而卡住（Windows 上效果相同）。
            lfrmDBAdmin.ShowInTaskbar = false;
            Application.Run(lfrmDBAdmin);
        }
    }

    /// <summary>
    /// 与 .NET 相同，只在窗体首次显示前引发一次 Load。Mono 每次重建窗口句柄（如双击托盘图标时改变
    /// ShowInTaskbar）都会再引发 Load，再启动一次实例，并在嵌套的句柄重建中卡住。
    /// </summary>
    public class frmDBAdminLoadOnce : frmDBAdmin
    {
        /// <summary>
        /// Set on the first OnLoad. Later calls return before base.OnLoad, so frmDBAdmin_Load and
        /// its Service_Start do not run again.
        /// </summary>
        private bool ib_Loaded = false;

        protected override void OnLoad(EventArgs e)
        {
            if (ib_Loaded) return;
            ib_Loaded = true;
            base.OnLoad(e);
        }
    }
}
