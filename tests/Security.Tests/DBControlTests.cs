/*
 * Drives the database admin form end to end. Each test builds a temporary instance directory
 * holding a copied sqlservr.exe, a regedit.exe and, if given, a DBConfig.ini, then moves the
 * working directory into it and shows the form. Private controls are reached by reflection, and
 * clicks are raised through their protected On… methods. Results are checked three ways: TCP
 * connects on the configured port, the instance registry key, and the enabled state of the
 * start/stop controls. Dispose closes the form, restores the working directory and deletes the
 * instance directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DBControl;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// frmDBAdmin 如 Program 所建，运行在临时实例目录中（binn\sqlservr.exe 替身、可选的 DBConfig.ini）
    /// </summary>
    public class DBControlTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named directory per test instance, so tests never share engine files or a
        /// DBConfig.ini.
        /// </summary>
        private readonly string isInstance = Path.Combine(Path.GetTempPath(), "DBControl" + Guid.NewGuid().ToString("N"));
        private readonly string isOldDirectory = Environment.CurrentDirectory;
        private frmDBAdmin iForm;

        /// <summary>
        /// vbSlowRegedit：实例目录中的 regedit.exe 先等 2 秒再导入，如等待提权确认时
        /// </summary>
        private void StartForm(string vsConfig, bool vbSlowRegedit = false)
        {
            string lsBase = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(isInstance, "binn"));
            File.Copy(Path.Combine(lsBase, "binn", "sqlservr.exe"), Path.Combine(isInstance, "binn", "sqlservr.exe"));
            // Creates a symbolic link whose name is binn followed by a backslash and which points
            // at binn, so that name also resolves to the copied binn directory.
            Process.Start("ln", "-s binn '" + isInstance + "/binn\\'").WaitForExit();
            if (vsConfig != null)
                File.WriteAllText(Path.Combine(isInstance, "DBConfig.ini"), vsConfig);
            if (vbSlowRegedit)
            {
                // A shell script that sleeps 2 seconds and then execs mono on the real regedit.exe
                // with all its arguments; it is written under the same file name the fast case
                // copies.
                File.WriteAllText(Path.Combine(isInstance, "regedit.exe"), "#!/bin/sh\nsleep 2\nexec mono '" + Path.Combine(lsBase, "regedit.exe") + "' \"$@\"\n");
                Process.Start("chmod", "+x '" + isInstance + "/regedit.exe'").WaitForExit();
            }
            else
                File.Copy(Path.Combine(lsBase, "regedit.exe"), Path.Combine(isInstance, "regedit.exe"));
            // Ties the ComputerName variable to Environment.MachineName, so the expected
            // txt_Server text can be built from MachineName.
            Environment.SetEnvironmentVariable("ComputerName", Environment.MachineName);
            // Must come before the form is created, because DBConfig.ini, binn and regedit.exe are
            // all given here as relative to the instance directory.
            Environment.CurrentDirectory = isInstance;
            iForm = new frmDBAdminLoadOnce();
            iForm.ShowInTaskbar = false;
            // The tests expect the form to be hidden again and the engine already listening once
            // Show returns.
            iForm.Show();
        }

        private T Field<T>(string vsName)
        {
            // A wrong field name makes GetField return null and this throws
            // NullReferenceException; a wrong T throws InvalidCastException.
            return (T)typeof(frmDBAdmin).GetField(vsName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(iForm);
        }

        private void Click(string vsName, string vsEvent = "OnClick")
        {
            object lo = typeof(frmDBAdmin).GetField(vsName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(iForm);
            // Looks up the parameterless-event method by name on the control's runtime type;
            // NonPublic also finds protected methods inherited from base classes such as
            // Control.OnClick.
            lo.GetType().GetMethod(vsEvent, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(EventArgs) }, null)
                .Invoke(lo, new object[] { EventArgs.Empty });
        }

        private static RegistryKey InstanceKey()
        {
            // Tries the native path first, then the 32-bit view; null means neither exists, which
            // the tests use as "unregistered".
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\XSDMINI")
                ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\XSDMINI");
        }

        private static bool Listening(int viPort, bool vbExpected)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, returning as soon as the port
            // state equals vbExpected.
            for (int i = 0; i < 100; i++)
            {
                bool lbListening;
                try
                {
                    new TcpClient("127.0.0.1", viPort).Close();
                    lbListening = true;
                }
                catch (SocketException)
                {
                    lbListening = false;
                }
                if (lbListening == vbExpected)
                    return lbListening;
                Thread.Sleep(100);
            }
            // On timeout it returns the opposite of vbExpected, so Assert.True(Listening(p, true))
            // fails only if the port never opened, and Assert.False(Listening(p, false)) fails
            // only if it never closed.
            return !vbExpected;
        }

        private void AssertRunning(bool vbRunning)
        {
            // The start controls must be enabled exactly when the stop controls are not.
            Assert.Equal(!vbRunning, Field<Button>("btn_Start").Enabled);
            Assert.Equal(vbRunning, Field<Button>("btn_Stop").Enabled);
            Assert.Equal(!vbRunning, Field<ToolStripMenuItem>("tsmi_start").Enabled);
            Assert.Equal(vbRunning, Field<ToolStripMenuItem>("tsmi_stop").Enabled);
        }

        [Fact]
        public void StartRegistersAndStartsTheEngineAndStopKillsItAndRemovesTheKey()
        {
            StartForm("[DBConfig]\nPort=7911\n");

            // After Show the form has hidden itself to the tray.
            Assert.False(iForm.Visible);
            Assert.Equal(Environment.MachineName + "\\XSDMINI", Field<TextBox>("txt_Server").Text);
            Assert.EndsWith(",7911", Field<TextBox>("txt_IP").Text);
            Assert.True(Listening(7911, true));
            using (RegistryKey lrk = InstanceKey().OpenSubKey(@"MSSQLServer\SuperSocketNetLib\Tcp"))
                Assert.Equal("7911", lrk.GetValue("TcpPort"));
            AssertRunning(true);

            Click("btn_Stop");

            Assert.False(Listening(7911, false));
            // Stopping removes the whole XSDMINI key, not only the port value.
            Assert.Null(InstanceKey());
            AssertRunning(false);
        }

        [Fact]
        public void StartWaitsForASlowRegeditBeforeDeletingTheRegFile()
        {
            StartForm("[DBConfig]\nPort=7913\n", true);

            using (RegistryKey lrk = InstanceKey().OpenSubKey(@"MSSQLServer\SuperSocketNetLib\Tcp"))
                Assert.Equal("7913", lrk.GetValue("TcpPort"));
            // By the time StartForm returns, the 2-second regedit has finished importing and the
            // RegIns.reg file is gone.
            Assert.False(File.Exists(Path.Combine(isInstance, "RegIns.reg")));
            Assert.True(Listening(7913, true));
        }

        [Fact]
        public void ClosingIsCancelledForTheUserButNotForWindowsShutdown()
        {
            StartForm("[DBConfig]\nPort=7914\n");
            // OnFormClosing is protected on Form, so it is invoked by reflection with hand-made
            // event args whose Cancel starts as false.
            MethodInfo lmiClosing = typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance);
            FormClosingEventArgs leUser = new FormClosingEventArgs(CloseReason.UserClosing, false);
            FormClosingEventArgs leShutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);

            lmiClosing.Invoke(iForm, new object[] { leUser });
            lmiClosing.Invoke(iForm, new object[] { leShutdown });

            Assert.True(leUser.Cancel);
            Assert.False(leShutdown.Cancel);
        }

        [Fact]
        public void WithoutDBConfigThePortFallsBackAndTheTrayMenuStartsStopsAndExits()
        {
            StartForm(null);

            // With no DBConfig.ini the port is 7899.
            Assert.EndsWith(",7899", Field<TextBox>("txt_IP").Text);
            Assert.True(Listening(7899, true));
            Click("tsmi_stop");
            Assert.False(Listening(7899, false));
            Click("tsmi_start");
            Assert.True(Listening(7899, true));
            Assert.NotNull(InstanceKey());
            AssertRunning(true);

            // Exit both stops the engine and disposes the form, so Dispose skips btn_Close.
            Click("tsmi_exit");

            Assert.False(Listening(7899, false));
            Assert.True(iForm.IsDisposed);
        }

        [Fact]
        public void DoubleClickingTheTrayIconShowsTheFormWithoutStartingTheEngineAgain()
        {
            StartForm("[DBConfig]\nPort=7912\n");
            // The engine process is kept in the private field lp; its Id is compared after the
            // double-click to prove no second engine was started.
            int liEngine = Field<Process>("lp").Id;

            Click("notifyIcon1", "OnDoubleClick");

            Assert.True(iForm.Visible);
            Assert.Equal(FormWindowState.Normal, iForm.WindowState);
            Assert.False(Field<NotifyIcon>("notifyIcon1").Visible);
            Assert.Equal(liEngine, Field<Process>("lp").Id);
            Assert.True(Listening(7912, true));
            AssertRunning(true);
        }

        public void Dispose()
        {
            if (iForm != null && !iForm.IsDisposed)
                Click("btn_Close");
            // Restored before the delete, so later tests do not run inside a removed directory.
            Environment.CurrentDirectory = isOldDirectory;
            Directory.Delete(isInstance, true);
        }
    }
}
