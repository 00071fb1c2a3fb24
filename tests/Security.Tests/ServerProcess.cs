/*
 * Runs the registration server as a child mono process and collects its standard output lines into
 * a list that WaitFor consumes in order. An xUnit collection fixture shares one server across
 * every class in the ServerProcess collection, and test parallelization is switched off for the
 * assembly, so tests that Stop and Start it run alone. Info builds the key/value packets the tests
 * send, serialized by DogServer.GenInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using TelveDor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// 以 README 的方式运行的注册信息服务程序（mono TelveDor.exe），读取其输出
    /// </summary>
    public class ServerProcess : IDisposable
    {
        private Process iProcess;
        private readonly List<string> iLines = new List<string>();

        public ServerProcess()
        {
            Start();
        }

        public void Start()
        {
            ProcessStartInfo lpsi = new ProcessStartInfo("mono", "TelveDor.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Makes the child print UTF-8, matching StandardOutputEncoding, so Chinese output
            // lines compare equal to the test strings.
            lpsi.EnvironmentVariables["LANG"] = "C.UTF-8";
            iProcess = Process.Start(lpsi);
            // The handler is attached before BeginOutputReadLine, which is what starts raising
            // events, so no early lines are lost; the lock guards iLines against concurrent
            // WaitFor calls.
            iProcess.OutputDataReceived += (s, e) => { if (e.Data != null) lock (iLines) iLines.Add(e.Data); };
            iProcess.BeginOutputReadLine();
            // Blocks up to WaitFor's 30 seconds for the server's ready line; if it never appears,
            // construction or restart fails the test.
            Assert.True(WaitFor("等待客户端连接"), "服务端没有启动");
        }

        public void Stop()
        {
            iProcess.Kill();
            iProcess.WaitForExit();
        }

        /// <summary>
        /// 等待服务端打印出含 vsText 的行（从上次等到的行之后算起）
        /// </summary>
        public bool WaitFor(string vsText)
        {
            // Polls 300 times at 100 ms, about 30 seconds.
            for (int i = 0; i < 300; i++)
            {
                lock (iLines)
                {
                    int liIndex = iLines.FindIndex(l => l.Contains(vsText));
                    if (liIndex >= 0)
                    {
                        // Drops the matched line and everything before it, so a later wait for the
                        // same text needs a new line.
                        iLines.RemoveRange(0, liIndex + 1);
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    [CollectionDefinition("ServerProcess")]
    public class ServerProcessCollection : ICollectionFixture<ServerProcess>
    {
    }

    static class Info
    {
        /// <summary>
        /// 用 DogServer.GenInfo 的格式打包键值对
        /// </summary>
        public static string Pack(params string[] vsKeyValues)
        {
            dsServer.PraseInfoDataTable ldt = new dsServer.PraseInfoDataTable();
            // Takes arguments in key/value pairs; an odd count throws IndexOutOfRangeException at
            // i + 1.
            for (int i = 0; i < vsKeyValues.Length; i += 2)
            {
                dsServer.PraseInfoRow ldr = ldt.NewPraseInfoRow();
                ldr.KeyName = vsKeyValues[i];
                ldr.KeyValue = vsKeyValues[i + 1];
                ldr.KeyCode = "";
                ldt.AddPraseInfoRow(ldr);
            }
            return new DogServer().GenInfo(ldt);
        }

        public static string RegInfo(string vsRegValue, DateTime vdtYxqStart)
        {
            // The start date is written as yyyy-MM-dd with a 30-day term and 2 clients; other
            // fields are fixed.
            return Pack("RegValue", vsRegValue, "SoftTypeId", "1", "SoftVersion", "1", "CompanyName", "测试药店",
                "ClientNum", "2", "YxqStart", vdtYxqStart.ToString("yyyy-MM-dd"), "YxqDays", "30", "YxqSn", "00000000");
        }

        public static string LogInfo(string vsAppHandle)
        {
            return Pack("AppHandle", vsAppHandle, "BuildVersion", "1.0", "DatabaseName", "Drug",
                "SoftTypeId", "1", "SoftTypeName", "药店", "SoftVersion", "1");
        }
    }
}
