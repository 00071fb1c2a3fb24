// 替身：数据库引擎 binn\sqlservr.exe（无法在此获得）。像 DBControl 的 Service_Start 那样以
// "-s实例名 -c" 启动时，从 RegisterModify 导入的注册表键读出该实例的 TcpPort，在本机回环地址的
// 该端口上监听（接受连接后即关闭，不提供数据库服务），直到进程被结束。
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace sqlservr
{
    static class Program
    {
        static int Main(string[] args)
        {
            string lsIns = args.Where(a => a.StartsWith("-s")).Select(a => a.Substring(2)).LastOrDefault();
            string lsPort = null;
            foreach (string lsRoot in new[] { @"SOFTWARE\Microsoft\Microsoft SQL Server", @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server" })
            {
                using (RegistryKey lrkTcp = Registry.LocalMachine.OpenSubKey(lsRoot + "\\" + lsIns + @"\MSSQLServer\SuperSocketNetLib\Tcp"))
                {
                    if (lrkTcp != null && lsPort == null)
                        lsPort = (string)lrkTcp.GetValue("TcpPort");
                }
            }
            if (lsPort == null)
            {
                Console.Error.WriteLine("注册表中没有实例 " + lsIns + " 的 TcpPort");
                return 1;
            }

            TcpListener ltlListener = new TcpListener(IPAddress.Loopback, int.Parse(lsPort));
            ltlListener.Start();
            Console.WriteLine("实例 " + lsIns + " 在端口 " + lsPort + " 上监听");
            while (true)
                ltlListener.AcceptTcpClient().Close();
        }
    }
}
