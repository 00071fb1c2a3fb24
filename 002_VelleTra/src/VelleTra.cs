/*
 * Implements the COM interface as a client that forwards logon, verify, visit and logout requests
 * to the server object returned by DogClient.GetDogServer. Logon and Verify append an HMAC-derived
 * check code from GenSn, and failures come back as coded strings from GenInfo instead of
 * exceptions. After a Verify succeeds, a timer starts and calls VisitServer every 30 seconds with
 * the server name and log serial saved in VisitData. The encryption methods share one DES key and
 * IV built by GetKey. XmlToTable loads a SQL Server table, sets its key, merges rows from an XML
 * file and writes the changes back through generated commands.
 */
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using System.Management;
using System.Timers;

using TelveDor;
namespace VelleTra
{
    /// <summary>
    /// Holds the server name and log serial that the timer callback sends again. It is created
    /// once, on the first Verify that reaches AutoVisitServer.
    /// </summary>
    internal class VisitData
    {
        public  string serverName ="";
        public string logSn = "";

        public VisitData()
        {
        }
    }

    /// <summary>
    /// Timer and visit state are instance fields, so each COM object created from this class runs
    /// its own auto-visit timer.
    /// </summary>
    [GuidAttribute("993F5F07-488D-4997-98AB-17CC2EBB2802"), ProgIdAttribute("GALDADEX.VelleTra")]//作为COM导出，但本类不向外导出，仅用于让接口类型也能导出。
    public class VelleTra : IVelleTra
    {
        /// <summary>
        /// Stays null until the first successful Verify. AutoVisitServer checks it to create and
        /// start only one timer per instance.
        /// </summary>
        private Timer iTimer;
        private VisitData iVisitData;
        
        /// <summary>
        /// Static, so every instance shares it. GetBytes uses ASCII while it is below 12.0 and
        /// UTF-16 from 12.0 up, which changes every GenSn result.
        /// </summary>
        public static double iiVersionNo = 11.0;

        public string ConnectServer(string vsServerName)
        {
            // Returns an empty string for any server name without contacting anything.
            return "";
        }

        #region 登录过程相关方法
        //客户端登录，用户注册信息vsRegInfo，返回加密后的验证码
        public string Logon20100729(string vsHostName, string vsServerName, string vsLogInfo, string vsRegInfo, string vsRand)
        {
            string vsLogon = "";
            string vsHostIp = "";
            // Created before the try block so the catch can still use it to format the K01 error.
            DogClient dcClient = new DogClient();
            try
            {
                if (iVisitData == null)
                    WriteLog("没有访问信息。本次访问：" + vsRegInfo);
                else 
                    WriteLog("已存在访问信息：" + iVisitData.logSn + "。本次访问：" + vsRegInfo);

                //拼接字符串
                dsServer dsInfo = new dsServer();

                // The registration info is merged first so that RegInfo[0] exists for GenSn. The
                // log row is then merged, and its row 0 is overwritten with the server and host
                // names. If parsing gives no LogInfo row, indexing it throws and the caller gets
                // K01.
                dsInfo.Merge(dcClient.PraseRegInfo(vsRegInfo));
                dsInfo.LogInfo.Merge(dcClient.PraseLogInfo(vsLogInfo).LogInfo);
                dsInfo.LogInfo[0].ServerName = vsServerName;
                dsInfo.LogInfo[0].ComputerName = vsHostName;

                // An empty host name asks DNS for the local machine's addresses. The loop keeps
                // the first IPv4 address, and with none found IpAddress stays an empty string.
                IPAddress[] abIpAddress = Dns.GetHostAddresses("");
                for (int i = 0; i < abIpAddress.GetLength(0); i++)
                {
                    if (abIpAddress[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        vsHostIp = abIpAddress[i].ToString();
                        break;
                    }
                }
                dsInfo.LogInfo[0].IpAddress = vsHostIp;



                IDogServer dcServer = DogClient.GetDogServer();
                vsLogon = dcServer.Logon(dsInfo, vsRand);
                // The server reply and the GenSn block are concatenated, so the caller receives
                // both in one string.
                vsLogon = vsLogon + GenSn(dsInfo.RegInfo[0].RegValue, vsRand);
            }
            catch (Exception exErr)
            {
                // Any exception, including failing to reach the server, turns into a K01 info
                // string carrying the exception message.
                vsLogon = dcClient.GenInfo("K01", exErr.Message, "", "", "请启动服务端程序");
            }
            return vsLogon;
        }
        public string Logon(string vsServerName, string vsLogInfo,string vsRegInfo, string vsRand)
        {
            String QueryName;

            //获取本机名称
            QueryName = System.Net.Dns.GetHostName();
            // Uses the local machine name as the host name for the fuller overload.
            return Logon20100729(QueryName, vsServerName, vsLogInfo, vsRegInfo,vsRand);


        }
        public string Verify(string vsServerName, string vsRegInfo, string vsLogSn, string vsRand)
        {
            DogClient dcClient = new DogClient();

            string vsVerify = "";
            try
            {

                IDogServer dcServer = DogClient.GetDogServer();
                dsServer ds = new dsServer();
                // Only the registration info is parsed here. Its RegValue feeds both the server
                // check and GenSn.
                ds.Merge(dcClient.PraseRegInfo(vsRegInfo));
                vsVerify = dcServer.Verify(ds, vsLogSn, vsRand); 
                vsVerify = vsVerify + GenSn(ds.RegInfo[0].RegValue, vsRand);
                // Runs only after the server Verify and GenSn succeed. Calls after the first one
                // on an instance do not change the saved server name or serial.
                AutoVisitServer( vsServerName, vsLogSn);
            }
            catch (Exception exErr)
            {

                // Shares code K02 with VisitServer, so a caller cannot tell from the code which
                // call failed.
                vsVerify = dcClient.GenInfo("K02", exErr.Message, "", "", "服务端程序可能被关闭，请重新启动");
               
            }
            return vsVerify;
        }
        public string VisitServer(string vsServerName, string vsLogSn)
        {
            string vsResult = "";

            DogClient dcClient = new DogClient();
           
            try
            {

                IDogServer dcServer = DogClient.GetDogServer();
                // Also used by the timer callback every 30 seconds. Its errors become K02 strings
                // rather than exceptions.
                vsResult = dcServer.VisitServer(vsLogSn); 

            }
            catch (Exception exErr)
            {

                vsResult = dcClient.GenInfo("K02", exErr.Message, "", "", "服务端程序可能被关闭，请重新启动");

            }
            return vsResult;
        }
        #endregion
        public string Logout(string vsServerName, string vsLogSn)
        {
            DogClient dcClient = new DogClient();

            string vsLogout = "";
            try
            {
                IDogServer dcServer = DogClient.GetDogServer();
                vsLogout = dcServer.Logout(vsLogSn);

            }
            catch (Exception exErr)
            {
                
                // The log serial is carried in the error info so the caller can see which session
                // failed to log out.
                vsLogout = dcClient.GenInfo("K03", exErr.Message, vsLogSn, "", "注销登录失败！");
            }
            return vsLogout;
        }
        private void WriteTestFile(string vsData)
        {
        }
        private Byte[] GetBytes(string vsData)
        {
            // For example, with the default 11.0, "ab" becomes 2 bytes; from 12.0 up it becomes 4
            // UTF-16 bytes.
            if (iiVersionNo >= 12.0)
                return Encoding.Unicode.GetBytes(vsData);
            else
                return Encoding.ASCII.GetBytes(vsData);
        }
        /// <summary>
        /// Builds the check code: HMAC-SHA256 keyed with vsRand over vsRegValue+vsRand gives 32
        /// bytes. Each byte gets its index plus one added modulo 256 and is written as 64 hex
        /// characters, which are then shuffled in two passes. The result is padded to a multiple of
        /// 6 characters (66), converted back to 33 bytes and Base64 encoded into 44 characters.
        /// That string goes out as one PraseInfo row formatted by GenInfo.
        /// </summary>
        public string GenSn(string vsRegValue, string vsRand)
        {

            string vsSn = "";
            int iLen=0;
            byte[] by ;
            WriteTestFile("");
            // The key set on the next line replaces the random key the parameterless constructor
            // creates.
            HMACSHA256 hmacSHA256 = new HMACSHA256();
            hmacSHA256.Key = GetBytes(vsRand);
            by = hmacSHA256.ComputeHash(GetBytes(vsRegValue+vsRand));

            iLen = by.GetLength(0);


            vsSn = "";
            for (int ii = 0; ii < iLen; ii++)
            {
                // This first hex string only feeds the WriteTestFile trace. The next loop rebuilds
                // vsSn from scratch.
                vsSn = vsSn + by[ii].ToString("X2");
            }//end for;

            WriteTestFile("转换00:\n\r" + vsSn);

            vsSn = "";
            for (int ii = 0; ii < iLen; ii++)
            {
                // DivRem keeps the remainder, so the value stays in 0..255. For example, byte 0xFE
                // at index 1 gives 0xFE+2 = 256, which becomes 0 and is written as "00".
                int iAsc = by[ii] + ii + 1;
                Math.DivRem(iAsc, 256, out iAsc);
                vsSn = vsSn + iAsc.ToString("X2");
            }//end for;

            WriteTestFile("转换01:\n\r" + vsSn);
            char[] vcSn = vsSn.ToCharArray();
            iLen = vsSn.Length;
            // Within each group of 4 hex characters, characters 0 and 2 swap, so "1A2B" becomes
            // "2A1B". The indexing needs the length to be a multiple of 4, which 64 is.
            for (int ii = 0; ii < iLen; ii = ii + 4)
            {
                char cChange = vcSn[ii];
                vcSn[ii] = vcSn[ii + 2];
                vcSn[ii + 2] = cChange;
            }//end for;
            vsSn = "";
            foreach (char cTemp in vcSn)
            {
                vsSn = vsSn + cTemp;
            }

            WriteTestFile("转换02:\n\r" + vsSn);

            // Within each group of 8 characters, the first pair swaps with the third pair, so
            // "11223344" becomes "33221144". This needs the length to be a multiple of 8.
            for (int ii = 0; ii < iLen; ii = ii + 8)
            {
                char cChange = vcSn[ii];
                char cChange1 = vcSn[ii + 1];
                vcSn[ii] = vcSn[ii + 4];
                vcSn[ii + 1] = vcSn[ii + 5];
                vcSn[ii + 4] = cChange;
                vcSn[ii + 5] = cChange1;
            }//end for;
            vsSn = "";
            foreach (char cTemp in vcSn)
            {
                vsSn = vsSn + cTemp;
            }
            WriteTestFile("转换03:\n\r" + vsSn);
            // Rounds the length up to a multiple of 6: 64/6 = 10.67, ceiling 11, times 6 gives 66.
            // Because 66 hex characters make 33 bytes, and 33 is divisible by 3, the Base64 output
            // has no padding.
            iLen = ((int)Math.Ceiling(iLen / 6d)) * 6;
            by = new byte[iLen / 2];

            // Appends the first iLen - length characters of the string itself, which here is the
            // first 2 characters, giving 66.
            vsSn = vsSn + vsSn.Substring(0, iLen - vsSn.Length);
            for (int ii = 0; ii < iLen; ii = ii + 2)
            {
                by[ii / 2] = Convert.ToByte(vsSn.Substring(ii, 2), 16);
            }//end for;

            vsSn = Convert.ToBase64String(by, Base64FormattingOptions.None);
             WriteTestFile("转换04:\n\r"+vsSn);

          
            // The code is stored under the key name 验证码F with an empty KeyCode, and GenInfo turns
            // the table into the returned text.
            dsServer.PraseInfoDataTable ptInfo = new dsServer.PraseInfoDataTable();
            dsServer.PraseInfoRow prInfo = ptInfo.NewPraseInfoRow();
            prInfo.KeyName = "验证码F";

            prInfo.KeyValue = vsSn;
            prInfo.KeyCode = "";
            ptInfo.AddPraseInfoRow(prInfo);
            DogClient dcClient = new DogClient();
            return dcClient.GenInfo(ptInfo);

        }
        #region 加密解密
        /// <summary>
        /// Always UTF-16, unlike GetBytes, so the key bytes do not depend on iiVersionNo.
        /// </summary>
        private Byte[] GetBytesForEncrypt(string vsData)
        {
            return Encoding.Unicode.GetBytes(vsData);
        }
        /// <summary>
        /// Fills vbKey and vbIv for DES. LegalKeySizes[0].MaxSize and LegalBlockSizes[0].MinSize
        /// are both 64 bits, so each array is 8 bytes. Each string is repeated by doubling, encoded
        /// as UTF-16 (2 bytes per character), and its first 8 bytes are copied. That takes the
        /// first four characters and needs at least four after doubling. It returns true or throws,
        /// and both callers ignore the return value.
        /// </summary>
        private bool GetKey(ref Byte[] vbKey, ref Byte[] vbIv)
        {
            string vsCheckPoint ="";
            try
            {
                vsCheckPoint = "10";

                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();  //创建默认的对称算法的新实例
                int iKeySize;
                int iBlockSize;
                iKeySize = DES.LegalKeySizes[0].MaxSize;   //密钥的长度的位数
                iBlockSize = DES.LegalBlockSizes[0].MinSize;   //块的长度的位数
                vsCheckPoint = "20";
                //定义储存 密匙数据 的 BYTE数组
                //密匙内容
                string vsKey = "<DES_KEY_PLACEHOLDER>";
                //密匙向量
                string vsIv = "<DES_IV_PLACEHOLDER>";
                vsCheckPoint = "30";
                //获取密匙重复长度
                int iLengTime = iKeySize / 8 / vsKey.Length;
                //将密匙内容变成BYTE数组
                Byte[] bytes;
                vbKey = new byte[iKeySize / 8];
                // Integer division means a string of 8 or more characters gets no doubling and is
                // used as it stands.
                for (int ii = 0; ii < iLengTime; ii++)
                {
                    vsKey = vsKey + vsKey;
                }

                vbIv = new byte[iBlockSize / 8];
                iLengTime = iBlockSize / 8 / vsKey.Length;
                vbKey = new byte[iKeySize / 8];
                for (int ii = 0; ii < iLengTime; ii++)
                {
                    vsIv = vsIv + vsIv;
                }
                vsCheckPoint = "40";
                bytes = GetBytesForEncrypt(vsKey);
                vsCheckPoint = "50";
                for (int ii = 0; ii < iKeySize / 8; ii++)
                {
                    vbKey[ii] = bytes[ii];
                }
                // The checkpoints 40 and 50 are reused for the IV copy, so an error reported at 50
                // may come from either the key or the IV copy.
                vsCheckPoint = "40";
                bytes = GetBytesForEncrypt(vsIv);
                vsCheckPoint = "50";
                for (int ii = 0; ii < iBlockSize / 8; ii++)
                {
                    vbIv[ii] = bytes[ii];
                }
                vsCheckPoint = "60";
                return true;
            }
            catch (Exception exErr)
            {
                // Rethrows with the checkpoint, source and message, so callers' catch blocks can
                // include where the key setup stopped.
                throw new Exception("取向量" + vsCheckPoint + "出错->\n\t"
                                                            + exErr.Source + "->\n\t"
                                                            + exErr.Message);
            }
        }
        /// <summary>
        /// The text is written through a StreamWriter (UTF-8 by default) into a DES encrypting
        /// stream over memory. The ciphertext is returned Base64 encoded in vsEncrypt, and the
        /// method itself returns an empty string on success or a checkpoint-prefixed message on
        /// failure.
        /// </summary>
        public string EncryptInfo(string vsInfo, string vsInfoType, ref string vsEncrypt)
        {
            string vsCheckPoint = "";
            try
            {
                vsCheckPoint = "取向量";

                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                Byte[] bKey = new Byte[1];
                Byte[] bIv = new Byte[1];
                GetKey(ref bKey, ref bIv);

                vsCheckPoint = "处理10";
                //创建一个MemoryStream对象
                MemoryStream ms = new System.IO.MemoryStream();
                //创建一个加密流对象 对象,第一个参数存贮流,第二个参数创建一个加密者对象（密匙和向量）, 第三个参数指定加密流的的使用模式。

                CryptoStream cs = new CryptoStream(ms,
                                       des.CreateEncryptor(bKey, bIv),
                                       CryptoStreamMode.Write);

                vsCheckPoint = "处理20";

                System.IO.StreamWriter writer = new StreamWriter(cs);
                vsCheckPoint = "处理30";
                writer.Write(vsInfo);
                vsCheckPoint = "处理40";
                // Closing the writer flushes it and closes the crypto stream, which writes the
                // final padded block. ToArray must come after this step or the last block is
                // missing.
                writer.Close();
                cs.Close();
                Byte[] encrypted = ms.ToArray();
                vsCheckPoint = "处理50";
                ms.Close();
                vsEncrypt = Convert.ToBase64String(encrypted);
                return "";


            }
            catch (Exception exErr)
            {
                return vsCheckPoint + "出错！" + exErr.Source + ":\n" + exErr.Message;
            }
        }

        /// <summary>
        /// Reverses EncryptInfo with the same key and IV: Base64 decode, then DES decrypt, then
        /// read the text. If vsInfo is not valid Base64 or was encrypted with another key, the
        /// error comes back in the return value.
        /// </summary>
        public string DecryptInfo(string vsInfo, string vsInfoType, ref string vsDecrypt)
        {
            string vsCheckPoint = "";
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                Byte[] bKey = new Byte[1];
                Byte[] bIv = new Byte[1];
                // A failure inside GetKey reaches the catch with an empty checkpoint, since
                // vsCheckPoint is only set after this call.
                GetKey(ref bKey, ref bIv);
                vsCheckPoint = "解析10";
                Byte[] bytes = Convert.FromBase64String(vsInfo);

                //创建内存(Stream)对象
                MemoryStream ms = new System.IO.MemoryStream(bytes);
                //创建用于解密数据流的解密流对象
                vsCheckPoint = "解析20";
                CryptoStream cs = new CryptoStream(ms,
                                       des.CreateDecryptor(bKey, bIv),
                                       CryptoStreamMode.Read);
                vsCheckPoint = "解析30";

                //创建用于读取解密数据流(Stream)的对象
                System.IO.StreamReader reader = new StreamReader(cs);

                vsCheckPoint = "解析40";
                vsDecrypt = "";//读取出错时，出错信息不带调用方传入的值
                vsDecrypt = reader.ReadToEnd();
                vsCheckPoint = "解析50";

                reader.Close();
                cs.Close();
                ms.Close();

                return "";

            }
            catch (Exception exErr)
            {
                return vsCheckPoint + "出错！" + exErr.Source + ":" + exErr.Message + "\n" + vsDecrypt;
            }
        }
        #endregion
        #region 获取唯一机器码
        /*取得机器唯一标识 硬盘号 网卡号 MAC地址 CPU序列号 
        * ***************************************************/
        public string GetDeviceId(string vsDeviceType, ref string vsDeviceId)
        {
            try
            {
                // Matches the type text exactly. Any other value leaves vsDeviceId unchanged and
                // still returns an empty string.
                switch (vsDeviceType)
                {
                    case "CPU序列号":
                        vsDeviceId = this.GetCpuId(vsDeviceType);
                        break;
                    case "硬盘":
                        vsDeviceId = this.GetHDId(vsDeviceType);
                        break;
                    case "网卡":
                        vsDeviceId = this.GetMAC(vsDeviceType);
                        break;
                }
                return "";
            }
            catch (System.Exception exErr)
            {
                return "获取" + vsDeviceType + "ID失败！" + exErr.Message;
            }
        }

        /// <summary>
        /// Reads ProcessorId from the first Win32_Processor instance only. With no instances it
        /// returns an empty string, and a null ProcessorId throws, which GetDeviceId turns into its
        /// failure message.
        /// </summary>
        private string GetCpuId(string vsDeviceType)
        {
            string ID = "";

            ManagementClass MC = new ManagementClass("Win32_Processor");
            ManagementObjectCollection MOC = MC.GetInstances();
            foreach (ManagementObject MO in MOC)
            {
                ID = MO.Properties["ProcessorId"].Value.ToString();
                break;
            }
            return ID;

        }
        /// <summary>
        /// Returns the Model property of the first Win32_DiskDrive instance, not a serial number.
        /// It may be null if the property is empty.
        /// </summary>
        private string GetHDId(string vsDeviceType)
        {
            string ID = "";
            ManagementClass MC =    new ManagementClass("Win32_DiskDrive");
            ManagementObjectCollection MOC = MC.GetInstances();

            foreach (ManagementObject MO in MOC)
            {
                ID = (String)MO.Properties["Model"].Value;
                break;
            }
            return ID;
        }
        /// <summary>
        /// Walks the adapter configurations and stops at the first IP-enabled one with a non-empty
        /// MAC address. Each visited object is disposed, and with no match the result is an empty
        /// string.
        /// </summary>
        private string GetMAC(string vsDeviceType)
        {
            string ID = "";
                ManagementClass MC =
                    new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection MOC = MC.GetInstances();
                foreach (ManagementObject MO in MOC)
                {
                    if ((bool)MO["IPEnabled"] == true)
                        ID =  MO["MacAddress"].ToString();
                    MO.Dispose();
                    if(ID !="")
                        break;
                }
                return ID;
        }

        public string EncryptDeviceId(string vsDeviceId, ref string vsEncryptNo)
        {
            // Uses the same fixed key as EncryptInfo, so device ids and other texts encrypted here
            // can be decrypted by either decrypt method.
            return EncryptInfo(vsDeviceId, "", ref vsEncryptNo);
        }

        public string DecryptDeviceId(string vsEncryptNo, ref string vsDeviceId)
        {
            return DecryptInfo(vsEncryptNo, "", ref vsDeviceId);
        }

        #endregion
        #region xml文件处理
        /// <summary>
        /// The path is: build a SELECT for the bracket-quoted table, generate insert/update/delete
        /// commands, fill the table, set its key from database metadata, merge the first table read
        /// from the XML file, then Update. Checkpoints A010 to A080 tell where it failed. The error
        /// text is prefixed with vsInfo, and success returns an empty string.
        /// </summary>
        public string XmlToTable(string vsInfo,string vsServerName, string vsDbName, bool vbAll, string vsFileName, string vsTableName)
        {
            string vsCheckPoint = "A010";
            try
            {
                vsCheckPoint = "A010";
                string vsRet = "";
                string vsConnect = "";
                //创建数据适配器
                string vsSQL = "select * From " + new SqlCommandBuilder().QuoteIdentifier(vsTableName);
                vsConnect = GetConnectString(vsServerName, vsDbName);

                System.Data.SqlClient.SqlDataAdapter sdaTest = new System.Data.SqlClient.SqlDataAdapter(vsSQL, vsConnect);
                // GenDataAdapter reports failure as text, so it is rethrown here to reach the
                // catch with checkpoint A010.
                vsRet = GenDataAdapter(vsSQL, ref sdaTest);
                if (vsRet != "")
                    throw new Exception(vsRet);

                //创建表格，用于下载HIS数据
                vsCheckPoint = "A020";
                DataTable dtHis = new DataTable(vsTableName);
                sdaTest.Fill(dtHis);
                //是否下载全部数据(测试用，删除数据后下载。)
                if (vbAll)
                {
                    foreach (DataRow dr in dtHis.Rows)
                    {
                        dr.Delete();
                    }//end foreach;
                }
                //设置表格主键
                vsCheckPoint = "A030";

                // The key must be set before Merge, so that XML rows with matching key values
                // update existing rows instead of being added as new ones.
                vsRet = SetTablePrimaryKey(vsConnect ,ref dtHis);
                if (vsRet != "")
                    throw new Exception(vsRet);

                //读入数据 
                vsCheckPoint = "A040";
                DataSet ds = new DataSet("ReadXml");
                ds.ReadXml(vsFileName);

                //更新到xml文件到数据库。
                vsCheckPoint = "A060";
                // Only the first table the XML produces is used. Merged rows that match a key
                // become modified rows, and the others become added rows, which Update then turns
                // into UPDATE and INSERT statements.
                dtHis.Merge(ds.Tables[0]);
                ds.Dispose();

                //更新数据库
                vsCheckPoint = "A070";
                sdaTest.Update(dtHis);
                vsCheckPoint = "A080";
                sdaTest.Dispose();
                dtHis.Dispose();
					
				return "";
            }
            catch (Exception exErr)
            {
                return vsInfo + vsCheckPoint + "失败！" + exErr.Message;
            }
        }
        /// <summary>
        /// Same flow as XmlToTable, except that the XML rows first go into a clone of the table's
        /// schema. That clone is written to abc.xml in the temp folder and then merged into the
        /// loaded table.
        /// </summary>
        public string XmlToTable_old(string vsInfo, string vsServerName, string vsDbName, bool vbAll, string vsFileName, string vsTableName)
        {
            string vsCheckPoint = "A010";
            try
            {
                vsCheckPoint = "A010";
                string vsRet = "";
                string vsConnect = "" ;
                //创建数据适配器
                string vsSQL = "select * From " + new SqlCommandBuilder().QuoteIdentifier(vsTableName);
                vsConnect = GetConnectString(vsServerName, vsDbName);
                System.Data.SqlClient.SqlDataAdapter sdaTest = new System.Data.SqlClient.SqlDataAdapter(vsSQL, vsConnect);
                vsRet = GenDataAdapter(vsSQL, ref sdaTest);
                if (vsRet != "")
                    throw new Exception(vsRet);

                //创建表格，用于下载HIS数据
                vsCheckPoint = "A020";
                DataTable dtHis = new DataTable(vsTableName);
                sdaTest.Fill(dtHis);
                //是否下载全部数据(测试用，删除数据后下载。)
                if (vbAll)
                {
                    foreach (DataRow dr in dtHis.Rows)
                    {
                        dr.Delete();
                    }//end foreach;
                }
                //设置表格主键
                vsCheckPoint = "A030";

                vsRet = SetTablePrimaryKey(vsConnect, ref dtHis);
                if (vsRet != "")
                    throw new Exception(vsRet);

                //读入数据 
                vsCheckPoint = "A040";
                DataSet ds = new DataSet("ReadXml");
                ds.ReadXml(vsFileName);
                vsCheckPoint = "A050";
                //更新到xml文件到数据库。新建一个表，用于往数据库中更新数据
                DataTable dtInput = dtHis.Clone();
                dtInput.Merge(ds.Tables[0]);
                ds.Dispose();
                vsCheckPoint = "A060";
                dtInput.WriteXml(Path.Combine(Path.GetTempPath(), "abc.xml"));
                dtHis.Merge(dtInput);
                ds.Dispose();

                //更新数据库
                vsCheckPoint = "A070";
                sdaTest.Update(dtHis);
                vsCheckPoint = "A080";
                sdaTest.Dispose();
                dtHis.Dispose();
                dtInput.Dispose();

                return "";
            }
            catch (Exception exErr)
            {
                return vsInfo + vsCheckPoint + "失败！" + exErr.Message;
            }
        }
        // 获取连接数据库的字符串：数据库通讯数据固定，
        private string GetConnectString(string vsServerName, string vsDbName)
        {
            string vsConnect = "Data Source=dbserver.example;Initial Catalog=Drug;User ID=sa";

            SqlConnectionStringBuilder SqlSB = new SqlConnectionStringBuilder(vsConnect);
            SqlSB.UserID = "dba";
            SqlSB.Password = "<DB_PASSWORD>";
            SqlSB.DataSource = vsServerName;
            SqlSB.InitialCatalog = vsDbName;
            SqlSB.WorkstationID = System.Net.Dns.GetHostName();
            //控制连接池与数据连接.
            //ADO.NET为帮助优化连接的管理，将连接进行池管理。
            //这就避免了不必要地再次建立连接而导致的系统开销。
            //应用程序打开某个连接并用完后进行关闭，使用池的情况将连接重新放回池中，而不是将其删除。
            //之后，如果应用程序请求相同参数的连接时，池中的连接将被返回。
            SqlSB.Pooling = true;
            //连接池参数最常用的两个设置：Min Pool Size x 最小的连接池尺寸（默认为0）和 Max Pool Size（默认值为100）。
            //Min Pool Size 设置表示连接池中保留的最小的活动连接数量，而 Max Pool Size 则指定了ADO.NET 为该连接池所维护的最大的活动连接数量。

            //但由于连接池的连接是通过精确的连接字符串（相同的值，相同的顺序）来创建的，即使其中值的差异只是对大小写的处理。
            //看上去相同的连接实际上将通过不同的连接池获得，并且当您真正要获得一个处于
            //池中并可被重用的连接时会致使其池中的连接数量超出其期望的范围
            SqlSB.MinPoolSize = 1;
            SqlSB.MaxPoolSize = 1000;
            SqlSB.TrustServerCertificate = false;

            vsConnect = SqlSB.ConnectionString;
            return vsConnect;

        }
        /// <summary>
        /// Reads the table's key columns from SQL Server system tables, using the table name as a
        /// parameter. It takes the columns of every index whose name matches an object parented by
        /// the table, such as a primary key or unique constraint, and assigns them as the
        /// DataTable's PrimaryKey. It returns an empty string or an error text.
        /// </summary>
        private string SetTablePrimaryKey(string vsConnectString ,ref DataTable vTable)
        {
            //定义变量
            string vsTableName = "";
            try
            {
                //取得表名
                vsTableName = vTable.TableName;

                string vsSQL;
                //	获取指定表的主键列表
                vsSQL = "select b.name From sysindexkeys a,syscolumns b " +
                       "   where a.id = object_id(@TableName) "+ 
                       "    and a.id = b.id and a.colid = b.colid " +
                       "    and indid in ( select indid From sysindexes "+ 
                       "                where id = object_id(@TableName) "+ 
                       "                 and name in (select name from sysobjects where parent_obj = object_id(@TableName))) ";

                DataTable dtPrimaryKey = new DataTable();
                //定义数据适配器
                SqlDataAdapter Ad = new System.Data.SqlClient.SqlDataAdapter(vsSQL, vsConnectString);
                Ad.SelectCommand.Parameters.AddWithValue("@TableName", vsTableName);

                Ad.Fill(dtPrimaryKey);
                Ad.Dispose();
                // No rows give this message whether the table is missing or simply has no such
                // index.
                if (dtPrimaryKey.Rows.Count <= 0)
                    throw new Exception("数据库中不存在表" + vsTableName);
                //转换成可用数组
                DataColumn[] drPrimaryKey;
                drPrimaryKey = new DataColumn[dtPrimaryKey.Rows.Count];
                for (int ii = 0; ii < dtPrimaryKey.Rows.Count; ii++)
                {
                    // Columns are found by name in the filled table, so the SELECT must have
                    // returned every key column.
                    drPrimaryKey[ii] = vTable.Columns[dtPrimaryKey.Rows[ii]["Name"].ToString()];
                }//end for;
                dtPrimaryKey.Dispose();
                //设置DataTable行主键
                vTable.PrimaryKey = drPrimaryKey;
                return "";
            }
            catch (Exception exErr)
            {
                return "取得表〖" + vsTableName + "〗关键字段列表失败！" + exErr.Message;
            }
        }
        /// <summary>
        /// SqlCommandBuilder derives the delete, update and insert commands from the adapter's
        /// SELECT, which requires that result to include a key column. The error text is the fixed
        /// prefix, then the checkpoint, then the exception message, then the SQL statement.
        /// </summary>
        private string GenDataAdapter(string vsSQL, ref System.Data.SqlClient.SqlDataAdapter vDataAdapter)
        {
            string vsCheckPoint = "";

            try
            {
                vsCheckPoint = "A001";
                //初始化SQLCommand.
                //只有一个数据命令来控制数据的增加删除和更新
                vsCheckPoint = "A002";
                SqlCommandBuilder oComBuilder = new SqlCommandBuilder(vDataAdapter);
               
                //生成数据命令
                //删除
                vsCheckPoint = "A003";
                vDataAdapter.DeleteCommand = oComBuilder.GetDeleteCommand();

                //更新
                vsCheckPoint = "A004";
                vDataAdapter.UpdateCommand = oComBuilder.GetUpdateCommand();
                //insert
                vsCheckPoint = "A005";
                vDataAdapter.InsertCommand = oComBuilder.GetInsertCommand();
               
                
				return "";
            }
            catch (Exception exErr)
            {
                return String.Format("生成数据适配器失败->{2}{0}{1}{3}",vsCheckPoint,exErr.Message,"",";语句:" + vsSQL);
            }
        }
        /// <summary>
        /// Creates and starts the timer only on the first call. Later calls just log, so the saved
        /// serial stays the first one given to this instance.
        /// </summary>
        private bool AutoVisitServer(string vsServerName, string vsLogSn)
        {
            WriteLog("调用自动报到：" + vsLogSn);
            if (iTimer == null)
            {
                // The interval is 30*1000 ms = 30 seconds. A Timers.Timer repeats by default and
                // raises Elapsed on a thread-pool thread.
                iTimer = new Timer(30 * 1000);
                iTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.AutoVisitServer);
                iVisitData = new VisitData();

                iVisitData.serverName = vsServerName;
                iVisitData.logSn = vsLogSn;

                iTimer.Start();
            }
            return true;
        }

        private void WriteLog(string vsInfo)
        {
        }
        /// <summary>
        /// Timer callback that resends the saved serial through VisitServer. VisitServer already
        /// turns failures into text, so the catch here only covers errors outside that call.
        /// </summary>
        void AutoVisitServer(object sender, ElapsedEventArgs e)
        {

            try
            {
                WriteLog("定时器-〉" + iVisitData.logSn);
                string vsResult;
                vsResult = VisitServer(iVisitData.serverName, iVisitData.logSn); 
                WriteLog(vsResult);
            }
            catch (Exception exErr)
            {
                WriteLog("自动访问发生异常：" + exErr.Message);
            }
        }  
        #endregion
    }
}
