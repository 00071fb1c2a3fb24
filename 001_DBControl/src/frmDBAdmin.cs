/*
 * Runs a database server process out of the working directory and shows its connection details in
 * a small tray-capable window. The constructor reads the port from DBConfig.ini. Load fills the
 * server and IP boxes, minimizes to the tray and calls Service_Start. Service_Start writes an
 * instance registry tree through a generated .reg file imported by regedit, then launches
 * binn\sqlservr.exe as the hidden process held in lp. Service_Stop kills that process and deletes
 * the instance tree. Both methods keep the start and stop buttons and tray items in opposite
 * enabled states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Management;

namespace DBControl
{
    public class frmDBAdmin : Form
    {
        private IContainer components = null;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Win32 INI reader. It returns def when the section or key is absent, and the constructor
        /// passes an empty def so a missing Port shows up as an empty string.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("shell32.dll")]
        public static extern int ShellExecute(IntPtr hwnd, StringBuilder lpszOp, StringBuilder lpszFile, StringBuilder lpszParames, StringBuilder lpszDir, int FsShowCmd);


         /// <summary>
         /// One Process object serves every start. Service_Stop kills whatever this object last
         /// started.
         /// </summary>
         Process lp = new System.Diagnostics.Process();
         /// <summary>
         /// Captured once in the constructor; binn, the registry paths and the regedit command line
         /// all hang off it, not off the executable's folder.
         /// </summary>
         string is_CurPath = string.Empty;
         string is_LogFile = string.Empty;
         string is_ConfigFile = "DBConfig.ini";
         /// <summary>
         /// Instance name shared by the registry key, the pipe name, the -s argument, the server
         /// text box and the key Service_Stop deletes. All of these must agree.
         /// </summary>
         string is_Ins = "XSDMINI";
         /// <summary>
         /// Fallback port, kept when the INI file has no usable Port value.
         /// </summary>
         string is_Port = "7899";
         /// <summary>
         /// Set only by the exit paths right before Close, so frmDBAdmin_FormClosing lets that
         /// close go through.
         /// </summary>
         bool ib_Close = false;


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDBAdmin));
            this.btn_Start = new System.Windows.Forms.Button();
            this.btn_Stop = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmi_main = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmi_start = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmi_stop = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmi_exit = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txt_Server = new System.Windows.Forms.TextBox();
            this.txt_DBName = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txt_IP = new System.Windows.Forms.TextBox();
            this.btn_Close = new System.Windows.Forms.Button();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btn_Start
            // 
            this.btn_Start.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_Start.ImageKey = "(无)";
            this.btn_Start.Location = new System.Drawing.Point(12, 12);
            this.btn_Start.Name = "btn_Start";
            this.btn_Start.Size = new System.Drawing.Size(75, 23);
            this.btn_Start.TabIndex = 1;
            this.btn_Start.Text = "启动";
            this.btn_Start.UseVisualStyleBackColor = true;
            this.btn_Start.Click += new System.EventHandler(this.btn_Start_Click);
            // 
            // btn_Stop
            // 
            this.btn_Stop.Enabled = false;
            this.btn_Stop.Location = new System.Drawing.Point(93, 12);
            this.btn_Stop.Name = "btn_Stop";
            this.btn_Stop.Size = new System.Drawing.Size(75, 23);
            this.btn_Stop.TabIndex = 2;
            this.btn_Stop.Text = "停止";
            this.btn_Stop.UseVisualStyleBackColor = true;
            this.btn_Stop.Click += new System.EventHandler(this.btn_Stop_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "康源药店Mini版数据库管理[DRUG]";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmi_main,
            this.toolStripSeparator2,
            this.tsmi_start,
            this.tsmi_stop,
            this.toolStripSeparator1,
            this.tsmi_exit});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(153, 126);
            // 
            // tsmi_main
            // 
            this.tsmi_main.Name = "tsmi_main";
            this.tsmi_main.Size = new System.Drawing.Size(152, 22);
            this.tsmi_main.Text = "打开管理器";
            this.tsmi_main.Click += new System.EventHandler(this.tsmi_main_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(149, 6);
            // 
            // tsmi_start
            // 
            this.tsmi_start.Image = global::DBControl.Properties.Resources.subflow_start;
            this.tsmi_start.Name = "tsmi_start";
            this.tsmi_start.Size = new System.Drawing.Size(152, 22);
            this.tsmi_start.Text = "启动";
            this.tsmi_start.Click += new System.EventHandler(this.tsmi_start_Click);
            // 
            // tsmi_stop
            // 
            this.tsmi_stop.Image = global::DBControl.Properties.Resources.subflow_end;
            this.tsmi_stop.Name = "tsmi_stop";
            this.tsmi_stop.Size = new System.Drawing.Size(152, 22);
            this.tsmi_stop.Text = "停止";
            this.tsmi_stop.Click += new System.EventHandler(this.tsmi_stop_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(149, 6);
            // 
            // tsmi_exit
            // 
            this.tsmi_exit.Name = "tsmi_exit";
            this.tsmi_exit.Size = new System.Drawing.Size(152, 22);
            this.tsmi_exit.Text = "退出";
            this.tsmi_exit.Click += new System.EventHandler(this.tsmi_exit_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 56);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(41, 12);
            this.label1.TabIndex = 4;
            this.label1.Text = "服务器";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 117);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(41, 12);
            this.label2.TabIndex = 5;
            this.label2.Text = "数据库";
            // 
            // txt_Server
            // 
            this.txt_Server.BackColor = System.Drawing.Color.White;
            this.txt_Server.Location = new System.Drawing.Point(59, 53);
            this.txt_Server.Name = "txt_Server";
            this.txt_Server.ReadOnly = true;
            this.txt_Server.Size = new System.Drawing.Size(203, 21);
            this.txt_Server.TabIndex = 6;
            // 
            // txt_DBName
            // 
            this.txt_DBName.BackColor = System.Drawing.Color.White;
            this.txt_DBName.Location = new System.Drawing.Point(59, 114);
            this.txt_DBName.Name = "txt_DBName";
            this.txt_DBName.ReadOnly = true;
            this.txt_DBName.Size = new System.Drawing.Size(87, 21);
            this.txt_DBName.TabIndex = 7;
            this.txt_DBName.Text = "Drug";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 88);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 12);
            this.label3.TabIndex = 8;
            this.label3.Text = "IP地址";
            // 
            // txt_IP
            // 
            this.txt_IP.BackColor = System.Drawing.Color.White;
            this.txt_IP.Location = new System.Drawing.Point(59, 85);
            this.txt_IP.Name = "txt_IP";
            this.txt_IP.ReadOnly = true;
            this.txt_IP.Size = new System.Drawing.Size(204, 21);
            this.txt_IP.TabIndex = 9;
            // 
            // btn_Close
            // 
            this.btn_Close.Location = new System.Drawing.Point(188, 12);
            this.btn_Close.Name = "btn_Close";
            this.btn_Close.Size = new System.Drawing.Size(75, 23);
            this.btn_Close.TabIndex = 10;
            this.btn_Close.Text = "退出";
            this.btn_Close.UseVisualStyleBackColor = true;
            this.btn_Close.Click += new System.EventHandler(this.btn_Close_Click);
            // 
            // frmDBAdmin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(274, 153);
            this.Controls.Add(this.btn_Close);
            this.Controls.Add(this.txt_IP);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txt_DBName);
            this.Controls.Add(this.txt_Server);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btn_Start);
            this.Controls.Add(this.btn_Stop);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmDBAdmin";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "康源药店Mini版数据库管理[DRUG]";
            this.Load += new System.EventHandler(this.frmDBAdmin_Load);
            this.SizeChanged += new System.EventHandler(this.frmDBAdmin_SizeChanged);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmDBAdmin_FormClosing);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btn_Start;
        private System.Windows.Forms.Button btn_Stop;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem tsmi_main;
        private System.Windows.Forms.ToolStripMenuItem tsmi_start;
        private System.Windows.Forms.ToolStripMenuItem tsmi_stop;
        private System.Windows.Forms.ToolStripMenuItem tsmi_exit;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txt_Server;
        private System.Windows.Forms.TextBox txt_DBName;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txt_IP;
        private System.Windows.Forms.Button btn_Close;


        #region Constructor
        public frmDBAdmin()
        {
            InitializeComponent();
            is_CurPath = Directory.GetCurrentDirectory();
             // Appending a backslash and then collapsing doubles keeps a drive root clean. "C:\"
             // becomes "C:\\" and then "C:\", while "D:\app" becomes "D:\app\".
             string is_Path = is_CurPath + "\\";
            is_Path = is_Path.Replace("\\\\", "\\");
            is_LogFile = is_Path + "LOG\\DBLOG";
            // The tray icon stays hidden until the window is minimized.
            notifyIcon1.Visible = false;
            StringBuilder sb = new StringBuilder(255);
            // Reads Port from the [DBConfig] section of DBConfig.ini in the working directory, up
            // to 255 characters.
            GetPrivateProfileString("DBConfig", "Port", "", sb, 255, is_Path + is_ConfigFile);
            is_Port = sb.ToString();
            if (string.IsNullOrEmpty(is_Port)) is_Port = "7899";
        }
        #endregion

        private void btn_Start_Click(object sender, EventArgs e)
        {
            Service_Start();
        }

        private void RegisterModify()
        {
            string is_Path = "RegIns.reg";
            string is_Content = string.Empty;
            string is_Key = string.Empty;
            string is_Dir;
            // Any result other than "32", including the empty string GetBit returns on failure,
            // selects the Wow6432Node branch.
            if (GetBit() == "32") is_Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server";
            else is_Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server";


            // The writer below appends, so a leftover file from an earlier run would otherwise
            // get a second copy of the keys.
            if (File.Exists(is_Path)) File.Delete(is_Path);
            // The .reg text carries three placeholders, $instance_name, $listen_port and $path,
            // which are substituted after the whole text is built.
            is_Content = "Windows Registry Editor Version 5.00";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name]";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name\\MSSQLServer]";
            is_Content += "\r\n\"ListenOn\"=hex(7):53,00,53,00,4d,00,53,00,53,00,48,00,37,00,30,00,00,00,53,00,\\";
            is_Content += "\r\n  53,00,4e,00,45,00,54,00,4c,00,49,00,42,00,00,00,00,00";
            is_Content += "\r\n\"SetHostName\"=dword:00000000";
            is_Content += "\r\n\"AuditLevel\"=dword:00000000";
            is_Content += "\r\n\"LoginMode\"=dword:00000002";
            is_Content += "\r\n\"Tapeloadwaittime\"=dword:ffffffff";
            is_Content += "\r\n\"DefaultLogin\"=\"guest\"";
            is_Content += "\r\n\"Map_\"=\"\\\"";
            is_Content += "\r\n\"Map#\"=\"-\"";
            is_Content += "\r\n\"Map$\"=\"\"";
            is_Content += "\r\n\"DefaultCollationName\"=\"Chinese_PRC_CI_AS\"";
            is_Content += "\r\n\"uptime_pid\"=dword:0000061c";
            is_Content += "\r\n\"uptime_time_utc\"=hex:b8,80,7d,42,d2,b9,ce,01";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name\\MSSQLServer\\CurrentVersion]";
            is_Content += "\r\n\"checksum\"=hex:37,33,32,32,63,31,35,38,61,65,37,64,34,63,64,37,35,30,64,61,30,\\";
            is_Content += "\r\n  33,34,62,36,30,31,34,32,39,66,34,38,66,37,62,32,30,38,62,66,37,63,36,31,34,\\";
            is_Content += "\r\n  66,38,64,39,62,64,35,38,37,30,31,65,32,38,36,34,37,35,30,64,61,61,31,64,62,\\";
            is_Content += "\r\n  64,31,30,39,36,31,39,32,66,32,37,35,61,33,31,31,34,66,31,33,39,31,39,39,37,\\";
            is_Content += "\r\n  61,66,35,33,30,39,39,65,62,39,35,30,31,63,34,66,34,33,62,32,39,31,31,34,33,\\";
            is_Content += "\r\n  36,39,30,31,35,36,31,62,32,36,35,37,63,33,66,65,30,37,37,38,31,33,62,65,39,\\";
            is_Content += "\r\n  32,62,00";
            is_Content += "\r\n\"RegisteredOwner\"=\"OWNER\"";
            is_Content += "\r\n\"SerialNumber\"=dword:813d0040";
            is_Content += "\r\n\"CurrentVersion\"=\"8.00.194\"";
            is_Content += "\r\n\"Language\"=dword:00000804";
            is_Content += "\r\n\"CSDVersionNumber\"=dword:00000400";
            is_Content += "\r\n\"CSDVersion\"=\"8.00.2039\"";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name\\MSSQLServer\\Parameters]";
            // The startup paths are relative, so they resolve against the working directory set in
            // Service_Start. .\..\data therefore means the data folder beside binn.
            is_Content += "\r\n\"SQLArg0\"=\"-d.//..//data//master.mdf\"";
            is_Content += "\r\n\"SQLArg1\"=\"-e.//..//log//DBLOG\"";
            is_Content += "\r\n\"SQLArg2\"=\"-l.//..//data//mastlog.ldf\"";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name\\MSSQLServer\\SuperSocketNetLib]";
            is_Content += "\r\n\"ProtocolList\"=hex(7):74,00,63,00,70,00,00,00,6e,00,70,00,00,00,00,00";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name\\MSSQLServer\\SuperSocketNetLib\\Np]";
            is_Content += "\r\n\"PipeName\"=\"\\\\\\\\.\\\\pipe\\\\MSSQL$$instance_name\\\\sql\\\\query\"";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name\\MSSQLServer\\SuperSocketNetLib\\Tcp]";
            is_Content += "\r\n\"TcpHideFlag\"=dword:00000000";
            is_Content += "\r\n\"TcpPort\"=\"$listen_port\"";
            is_Content += "\r\n\"TcpDynamicPorts\"=\"$listen_port\"";
            is_Content += "\r\n";
            is_Content += "\r\n[" + is_Key + "\\$instance_name\\Setup]";
            is_Content += "\r\n\"SQLPath\"=\"$path\"";
            is_Content += "\r\n\"SQLDataRoot\"=\"$path\"";
            is_Content += "\r\n\"SetupType\"=dword:0000012e";
            is_Content += "\r\n\"firststart\"=dword:00000000";
            is_Content += "\r\n\"Patchlevel\"=\"8.4.2039\"";
            is_Content += "\r\n\"Edition\"=\"Personal Edition\"";
            is_Content += "\r\n";

            // .reg string values need escaped backslashes, so each "\" is doubled and "\\" is
            // appended; the next line collapses a doubled separator at a root. "C:\app" gives
            // "C:\\app\\", and "C:\" gives "C:\\\\" and then "C:\\".
            is_Dir = is_CurPath.Replace("\\", "\\\\") + "\\\\";
            is_Dir = is_Dir.Replace("\\\\\\\\", "\\\\");
            // Placeholders are replaced first, and then every "/" becomes "\". This turns
            // "-d.//..//data//master.mdf" into the escaped form "-d.\\..\\data\\master.mdf".
            is_Content = is_Content.Replace("$instance_name", is_Ins);
            is_Content = is_Content.Replace("$listen_port", is_Port);
            is_Content = is_Content.Replace("$path", is_Dir);
            is_Content = is_Content.Replace("/", "\\");
            // Opening in Append mode and closing at once creates an empty file, since any old copy
            // was deleted above.
            FileStream fs = new FileStream(is_Path, FileMode.Append, FileAccess.Write, FileShare.Write);
            fs.Close();

            // Appends with Encoding.Default, the system ANSI code page, which matches the version
            // 5.00 header.
            StreamWriter sw = new StreamWriter(is_Path, true, Encoding.Default);
            sw.WriteLine(is_Content);
            sw.Close();
            // Same root-safe trailing separator as in the constructor, without .reg escaping.
            is_Dir = is_CurPath + "\\";
            is_Dir = is_Dir.Replace("\\\\", "\\");
            // Process.Start opens regedit through the shell, as ShellExecute does, so an elevation
            // prompt can show; "/s" suppresses regedit's prompts. The path here is unescaped because
            // it goes on a command line, not into .reg text. WaitForExit keeps the file until regedit
            // has read it, and blocks the UI thread meanwhile.
            Process.Start("regedit.exe", "/s \"" + is_Dir + is_Path + "\"").WaitForExit();
            // The file is removed once regedit has exited; the registry keys stay until
            // Service_Stop deletes them.
            File.Delete(is_Path);
        }

        /// <summary>
        /// Asks WMI for Win32_Processor.AddressWidth on the local machine and returns it as text,
        /// for example "32" or "64".
        /// </summary>
        public string GetBit()
        {
            try
            {
                string Bit = string.Empty;


                ConnectionOptions options = new ConnectionOptions();
                ManagementScope scope = new ManagementScope(@"\\localhost", options);
                ObjectQuery query = new ObjectQuery(" select AddressWidth from Win32_Processor");
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection osCollection = objSearcher.Get();
                // With several processors, the value of the last one enumerated wins. With none,
                // Bit stays empty.
                foreach (ManagementObject result in osCollection)
                {
                    Bit = result["AddressWidth"].ToString();
                }
                return Bit;
            }

            catch (Exception ex)
            {
                // On any WMI error the message is shown and an empty string is returned, which
                // callers treat like "not 32".
                MessageBox.Show(ex.Message);
                return string.Empty;
            }

        }

        private void Service_Start()
        {
            try
            {


                // The registry tree is written before the launch so the instance key named by -s
                // already exists.
                RegisterModify();
                lp.StartInfo.FileName = is_CurPath + "\\binn\\sqlservr.exe";
                // "-s" must name the same instance key written by RegisterModify. "-c" runs the
                // server outside the Service Control Manager.
                lp.StartInfo.Arguments = " -s" + is_Ins + " -c ";
                lp.StartInfo.WorkingDirectory = is_CurPath + "\\binn\\";
                lp.StartInfo.CreateNoWindow = true;
                lp.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // If RegisterModify or Start throws, the catch shows the message and the buttons
                // stay as they were. The enabled states change only after a successful start.
                lp.Start();
                btn_Start.Enabled = false;
                btn_Stop.Enabled = true;
                tsmi_start.Enabled = false;
                tsmi_stop.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btn_Stop_Click(object sender, EventArgs e)
        {
            Service_Stop();
        }

        private void Service_Stop()
        {
            try
            {
                // Kill throws when lp has no running process. The key removal below is then
                // skipped, the empty catch discards the error, and finally still resets the
                // controls.
                lp.Kill();

                string is_Key = string.Empty;
                // Uses the same bitness choice as RegisterModify, relative to LocalMachine, so the
                // deletion targets the tree that was written.
                if (GetBit() == "32") is_Key = @"SOFTWARE\Microsoft\Microsoft SQL Server";
                else is_Key = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server";
                // Opened writable because DeleteSubKeyTree needs write access.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(is_Key, true);
                rk.DeleteSubKeyTree(is_Ins);



            }

            catch (Exception)
            { }
            finally
            {
                // Runs whether or not the kill and the key removal succeeded, so the controls
                // always return to the stopped layout.
                btn_Start.Enabled = true;
                btn_Stop.Enabled = false;

                tsmi_start.Enabled = true;
                tsmi_stop.Enabled = false;
            }

        }

        private void tsmi_main_Click(object sender, EventArgs e)
        {
            // Restores the window and hides the tray icon but, unlike the double-click handler,
            // leaves ShowInTaskbar unchanged.
            this.Show();
            this.BringToFront();
            this.WindowState = FormWindowState.Normal;
            this.notifyIcon1.Visible = false;

        }

        private void frmDBAdmin_SizeChanged(object sender, EventArgs e)
        {
            // Minimizing by any path, including Load and the FormClosing redirect, sends the
            // window to the tray and removes its taskbar button.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.notifyIcon1.Visible = true;
                this.ShowInTaskbar = false;
                this.Hide();
            }
        }

        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            this.Show();
            this.BringToFront();
            this.WindowState = FormWindowState.Normal;
            this.notifyIcon1.Visible = false;
            // Changing ShowInTaskbar here recreates the window handle, which is why Program uses
            // frmDBAdminLoadOnce.
            this.ShowInTaskbar = true;
        }

        private void tsmi_exit_Click(object sender, EventArgs e)
        {
            // The server is stopped before ib_Close is set, so exit always tries to kill the
            // process and remove the registry tree first.
            Service_Stop();
            ib_Close = true;
            this.Close();
        }

        private void frmDBAdmin_Load(object sender, EventArgs e)
        {
            string IP = "";
            ManagementClass MgmtClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection objCol = MgmtClass.GetInstances();
            foreach (ManagementObject objMO in objCol)
            {
                // Takes the first address of the first adapter with IP enabled. If no adapter
                // qualifies, IP stays empty and the box shows just ",port".
                if ((bool)objMO["IPEnabled"])
                {
                    Array ar = (Array)(objMO.Properties["IpAddress"].Value);
                    IP = ar.GetValue(0).ToString();
                    break;
                }
            }
            // Reads ComputerName from the environment and joins it to the instance name, e.g.
            // "HOST\XSDMINI".
            txt_Server.Text = Environment.GetEnvironmentVariable("ComputerName") + "\\" + is_Ins;
            txt_IP.Text = IP + "," + is_Port;
            // The Minimized state is what frmDBAdmin_SizeChanged checks to hide the form to the
            // tray.
            this.WindowState = FormWindowState.Minimized;
            // Because Load runs only once under frmDBAdminLoadOnce, this automatic start happens
            // once per process.
            Service_Start();
        }

        private void frmDBAdmin_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Unless an exit path has set ib_Close, closing by the user minimizes to the tray
            // instead. Other closes, such as Windows shutting down or logging off, go on.
            if (!ib_Close && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // Minimizing goes through frmDBAdmin_SizeChanged, so the window hides to the tray
                // instead of closing.
                this.WindowState = FormWindowState.Minimized;
            }
        }

        private void btn_Close_Click(object sender, EventArgs e)
        {
            // Same shutdown order as the tray Exit item: stop the server, set ib_Close, then
            // close.
            Service_Stop();
            ib_Close = true;
            this.Close();
        }

        private void button1_Click_1(object sender, EventArgs e)
        {
            // Shows GetBit's raw result in a message box. An empty box means the WMI query
            // returned nothing or failed.
            MessageBox.Show(GetBit());
        }

        private void tsmi_start_Click(object sender, EventArgs e)
        {
            // Tray counterpart of btn_Start_Click.
            Service_Start();
        }

        private void tsmi_stop_Click(object sender, EventArgs e)
        {
            // Tray counterpart of btn_Stop_Click.
            Service_Stop();
        }
    }
}
