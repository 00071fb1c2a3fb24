/*
 * Hosts one DogServer instance as a WCF service, prints each endpoint address once the host is
 * open, then blocks the main thread. Whenever DogServer raises its static LogInfoChanged event,
 * the handler reads that same instance's GetLogInfo dataset. It prints a count line and one line
 * per login row.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace TelveDor
{
    static class Program
    {
        /// <summary>
        /// 注册信息服务程序：承载唯一的 DogServer 实例，登录信息变化时打印登录站点
        /// </summary>
        static void Main()
        {
            DogServer ldsServer = new DogServer();
            ServiceHost lshHost = new ServiceHost(ldsServer);
            DogServer.LogInfoChanged += delegate { PrintLogInfo(ldsServer.GetLogInfo()); };
            lshHost.Open();
            foreach (ServiceEndpoint lseEndpoint in lshHost.Description.Endpoints)
                Console.WriteLine("注册信息服务已启动：" + lseEndpoint.Address + "，等待客户端连接……");
            // Sleeping forever keeps the process, and so the host, alive until it is killed. The
            // host is never closed.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 打印登录站点
        /// </summary>
        /// <param name="vdsServer"></param>
        static void PrintLogInfo(dsServer vdsServer)
        {
            Console.WriteLine("注册信息 " + vdsServer.RegInfo.Count + " 条，登录站点 " + vdsServer.LogInfo.Count + " 个");
            foreach (dsServer.LogInfoRow ldr in vdsServer.LogInfo)
                Console.WriteLine("  " + ldr.LogSn + "  " + ldr.ComputerName + "  " + ldr.IpAddress + "  " + ldr.DatabaseName
                    + "  " + ldr.SoftTypeName + "  " + ldr.LogonTime + "  " + ldr.LastVisitTime);
        }
    }
}
