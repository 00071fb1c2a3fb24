/*
 * Client side of the registration information service: it hands out WCF channels from one factory,
 * built on first use from the caller's "DogServer" endpoint configuration. It also turns packed
 * strings into dsServer datasets. Parsing pulls each Row's KeyName and KeyValue out with a regex
 * and writes the value into the same-named column of a fresh RegInfo or LogInfo row. Packing is
 * done by a new local DogServer, not over a channel.
 */
using System;
using System.Data;
using System.Globalization;
using System.ServiceModel;
using System.Text.RegularExpressions;

namespace TelveDor
{
    /// <summary>
    /// 注册信息服务客户端
    /// </summary>
    public class DogClient
    {
        /// <summary>
        /// 注册信息服务通道工厂（终结点读自调用程序的配置文件）
        /// </summary>
        private static ChannelFactory<IDogServer> icfDogServer;

        /// <summary>
        /// 获取注册信息服务通道
        /// </summary>
        /// <returns></returns>
        public static IDogServer GetDogServer()
        {
            if (icfDogServer == null)
                icfDogServer = new ChannelFactory<IDogServer>("DogServer");
            return icfDogServer.CreateChannel();
        }

        /// <summary>
        /// 解析注册信息
        /// </summary>
        /// <param name="vsRegInfo">打包的注册信息，KeyName 为 RegInfo 的列名</param>
        /// <returns></returns>
        public dsServer PraseRegInfo(string vsRegInfo)
        {
            dsServer ldsReturn = new dsServer();
            dsServer.RegInfoRow ldrRegInfo = ldsReturn.RegInfo.NewRegInfoRow();
            // The detached row is filled first, so if a value fails to convert the exception
            // leaves this method and no dataset is returned.
            PraseInfo(vsRegInfo, ldrRegInfo);
            ldsReturn.RegInfo.AddRegInfoRow(ldrRegInfo);
            return ldsReturn;
        }

        /// <summary>
        /// 解析登录信息
        /// </summary>
        /// <param name="vsLogInfo">打包的登录信息，KeyName 为 LogInfo 的列名</param>
        /// <returns></returns>
        public dsServer PraseLogInfo(string vsLogInfo)
        {
            dsServer ldsReturn = new dsServer();
            dsServer.LogInfoRow ldrLogInfo = ldsReturn.LogInfo.NewLogInfoRow();
            PraseInfo(vsLogInfo, ldrLogInfo);
            ldsReturn.LogInfo.AddLogInfoRow(ldrLogInfo);
            return ldsReturn;
        }

        /// <summary>
        /// 打包请求信息
        /// </summary>
        public string GenInfo(string vsErrNum, string vsErrText, string vsLogSn,
            string vsRegSn, string vsCzjy)
        {
            return new DogServer().GenInfo(vsErrNum, vsErrText, vsLogSn, vsRegSn, vsCzjy);
        }

        /// <summary>
        /// 打包请求
        /// </summary>
        public string GenInfo(dsServer.PraseInfoDataTable vInfo)
        {
            return new DogServer().GenInfo(vInfo);
        }

        /// <summary>
        /// 按 DogServer.GenInfo 的打包格式解析，每行的 KeyValue 写入 KeyName 同名的列
        /// </summary>
        /// <param name="vsInfo"></param>
        /// <param name="vdrInfo"></param>
        private void PraseInfo(string vsInfo, DataRow vdrInfo)
        {
            foreach (Match lmRow in Regex.Matches(vsInfo,
                "<Row><KeyName>(.*?)</KeyName><KeyValue>(.*?)</KeyValue><KeyCode>.*?</KeyCode></Row>", RegexOptions.Singleline))
            {
                // A KeyName that is not a column of the row's table is skipped. KeyCode is matched
                // but never read, and a later Row with the same KeyName overwrites the earlier
                // value.
                DataColumn ldcColumn = vdrInfo.Table.Columns[lmRow.Groups[1].Value];
                // Conversion uses the invariant culture. For the int column ClientNum, "12" gives
                // 12, while "" or "abc" throws FormatException.
                if (ldcColumn != null)
                    vdrInfo[ldcColumn] = Convert.ChangeType(lmRow.Groups[2].Value, ldcColumn.DataType, CultureInfo.InvariantCulture);
            }
        }
    }
}
