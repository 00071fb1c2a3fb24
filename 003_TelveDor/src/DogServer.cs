/*
 * Keeps client sessions and registrations for a single-instance WCF service in one static
 * in-memory dataset, and answers calls with a string of Row/KeyName/KeyValue/KeyCode elements
 * built by GenInfo. Logon purges sessions idle for more than four minutes and rejects a second
 * session from the same machine. It then reuses or adds the registration matched by RegValue,
 * checks its validity period, adds a session keyed by IP address plus AppHandle, and enforces the
 * ClientNum seat limit per database. VisitServer and Verify refresh a session's LastVisitTime, and
 * Logout removes the session; a registration is dropped once no session refers to it. Helpers find
 * rows by setting DefaultView.RowFilter on the shared tables, so each lookup sets its own filter
 * before it reads the view.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Data;
using MeldaVik;

namespace TelveDor
{
    /// <summary>
    /// 注册信息服务
    /// </summary>
    [ServiceContract]
    public interface IDogServer
    {
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="vInfo"></param>
        /// <param name="vsRand"></param>
        /// <returns></returns>
        [OperationContract]
        string Logon(dsServer vInfo, string vsRand);

        /// <summary>
        /// 退出登录
        /// </summary>
        /// <param name="vsLogSn"></param>
        /// <returns></returns>
        [OperationContract]
        string Logout(string vsLogSn);

        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="vRegInfo"></param>
        /// <param name="vsLogSn"></param>
        /// <param name="vsRand"></param>
        /// <returns></returns>
        [OperationContract]
        string Verify(dsServer vRegInfo, string vsLogSn, string vsRand);


        /// <summary>
        /// 访问服务器
        /// </summary>
        [OperationContract]
        string VisitServer(string vsLogSn);
    }

    /// <summary>
    /// With a single instance, one DogServer object serves every client. The dataset is static as
    /// well, so all calls read and change the same tables. Public methods catch their own
    /// exceptions and return the message text, so fault details are only sent for exceptions that
    /// escape them.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DogServer : IDogServer
    {
        #region 注册、登录信息变化事件

        /// <summary>
        /// 注册（登录）信息数据集
        /// </summary>
        static dsServer idsServer = new dsServer();

        /// <summary>
        /// 登录信息变化委托
        /// </summary>
        public delegate void LogInfoChangedEventHandler();

        /// <summary>
        /// 登录信息变化事件
        /// </summary>
        public static event LogInfoChangedEventHandler LogInfoChanged;
        #endregion

        #region 公开服务方法
        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="vInfo"></param>
        /// <param name="vsRand"></param>
        /// <returns></returns>
        public string Logon(dsServer vInfo, string vsRand)
        {
            string lsErrNum = "100";
            string lsErrText = "TelveDor未实现登录服务！";
            // Both values stay empty until AddLogInfo and AddRegInfo fill them. The catch block
            // can then call the delete helpers unconditionally: an empty LogSn matches no session
            // and changes nothing.
            string lsLogSn = "";
            string lsRegSn = "";
            string lsRegId = "";
            string lsCzkc = "请联系软件公司，并告知以下信息！";
            string lsReturn = "";
            dsServer ldsRegInfo = null;

            try
            {
                // Receives a copy of any stored registration, so the check below does not read the
                // shared table directly.
                ldsRegInfo = new dsServer();

                //1。清除过时登录
                ClearTimeOutLogInfo();


                //2。检查重复登录
                CheckLogonAgain(vInfo.LogInfo);

                //3。检查注册信息是否已经登录
                ldsRegInfo.Merge(GetRegInfo(vInfo.RegInfo[0].RegValue));
                // A registration with the same RegValue is already stored, so its RegId is reused.
                // That way every session of one registration counts against the same seat limit in
                // CheckLogCount.
                if (ldsRegInfo.RegInfo.Count > 0)
                {//4.更新注册有效期                   
                    lsRegId = ldsRegInfo.RegInfo[0].RegId;
                    // Validates against the stored row rather than the client's copy, so its
                    // stored LastCheck controls whether CheckDog reads the lock again.
                    CheckYxq(ldsRegInfo, vsRand, ref lsRegSn);
                }
                else
                {//4.添加注册信息
                    // AddRegInfo derives a RegId that depends only on RegValue and merges the
                    // client's rows into the shared tables.
                    AddRegInfo(vInfo, ref lsRegId);
                    vInfo.RegInfo[0].RegId = lsRegId;
                    CheckYxq(vInfo, vsRand, ref lsRegSn);
                }

                // AddLogInfo copies RegId from row 0 of this table, so the link must be set before
                // the session is added.
                vInfo.LogInfo[0].RegId = lsRegId;

                //5.添加登录信息
                AddLogInfo(vInfo.LogInfo, ref lsLogSn);

                //6。检查系统加密狗站点数
                CheckLogCount(lsLogSn, lsRegId);

                // On success the packet carries the new LogSn, which the client must send back to
                // Verify, VisitServer and Logout, and the RegSn computed by CheckYxq.
                lsErrNum = "0";
                lsErrText = "";
                lsReturn = GenInfo(lsErrNum, lsErrText, lsLogSn, lsRegSn, lsCzkc);
            }
            catch (Exception ex)
            {
                // Undoes a partial logon. For example, when CheckLogCount rejects the session just
                // added, the session is deleted so it frees its seat. DeleteRegInfo only removes
                // the registration when no other session still refers to it. Helper failures
                // already carry a packed GenInfo message, which is returned as it is.
                DeleteLogInfo(lsLogSn);
                DeleteRegInfo(lsRegId);
                lsReturn = ex.Message;
            }

            // Raised after both success and failure, because either path may have changed the
            // tables.
            if (LogInfoChanged != null)
                LogInfoChanged();

            return lsReturn;
        }

        /// <summary>
        /// 校验
        /// </summary>
        /// <param name="vRegInfo"></param>
        /// <param name="vsLogSn"></param>
        /// <param name="vsRand"></param>
        /// <returns></returns>
        public string Verify(dsServer vRegInfo, string vsLogSn, string vsRand)
        {
            string lsRegSn = "";
            string lsRegId = "";
            string lsReturn = "";
            dsServer.LogInfoDataTable ldtLogInfo;

            try
            {
                //1。清除过时登录
                ClearTimeOutLogInfo();

                //2。获取登录信息
                ldtLogInfo = new dsServer.LogInfoDataTable();
                // GetLogInfo throws error 201 when the session is gone, for example after the idle
                // purge above removed it.
                ldtLogInfo.Merge(GetLogInfo(vsLogSn));
                // RegId comes from the server's session row, not from the client, and is written
                // into the client's data so CheckYxq and CheckDog work on the stored registration.
                lsRegId = ldtLogInfo[0].RegId;
                vRegInfo.RegInfo[0].RegId = lsRegId;

                //3。检查登录站点数
                CheckLogCount(vsLogSn, lsRegId);

                //4。检查注册信息是否被改变
                idsServer.RegInfo.DefaultView.RowFilter = " RegId = '" + FilterValue(lsRegId) + "' ";
                // The registration can be missing when the purge removed its last session.
                if (idsServer.RegInfo.DefaultView.Count <= 0)
                    throw new Exception(GenInfo("201", "没有找到对应的注册信息！", "", "", "请重新登录"));
                // A case-insensitive comparison: if the RegValue the client now sends differs from
                // the stored one, the session ends.
                if (string.Compare(idsServer.RegInfo.DefaultView[0]["RegValue"].ToString(),
                    vRegInfo.RegInfo[0].RegValue, true) != 0)
                    throw new Exception(GenInfo("201", "注册信息被改变！", "", "", "请重新登录"));

                //5。校验有效期
                CheckYxq(vRegInfo, vsRand, ref lsRegSn);
                // Refreshing LastVisitTime keeps the session from being purged by the next
                // ClearTimeOutLogInfo.
                ModifyLogInfo(vsLogSn, DateTime.Now);
                // The verify reply leaves LogSn empty; the client keeps the LogSn it already has.
                lsReturn = GenInfo("0", "", "", lsRegSn, "");
            }
            catch (Exception ex)
            {
                // Any failed check ends the session. The registration is removed as well, unless
                // other sessions still use it.
                DeleteLogInfo(vsLogSn);
                DeleteRegInfo(lsRegId);
                lsReturn = ex.Message;
            }

            if (LogInfoChanged != null)
                LogInfoChanged();

            return lsReturn;
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        /// <param name="vsLogSn"></param>
        /// <returns></returns>
        public string Logout(string vsLogSn)
        {
            try
            {
                // An unknown LogSn deletes nothing, and the reply still reports code "0".
                DeleteLogInfo(vsLogSn);
                if (LogInfoChanged != null)
                    LogInfoChanged();
                return GenInfo("0", "", vsLogSn, "", "");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 获取登录信息
        /// </summary>
        /// <returns></returns>
        public dsServer GetLogInfo()
        {
            // Returns the shared static dataset itself, not a copy, so callers see and can change
            // the live session and registration tables.
            return idsServer;
        }

        /// <summary>
        /// 打包请求信息
        /// </summary>
        /// <returns></returns>
        public string GenInfo(string vsErrNum, string vsErrText, string vsLogSn,
            string vsRegSn, string vsCzjy)
        {
            // Always builds four rows in a fixed order: error, log serial, registration serial and
            // suggested action. Only the first row has a KeyCode, which holds the error number
            // ("0" on success).
            dsServer.PraseInfoDataTable ldtPraseInfo = new dsServer.PraseInfoDataTable();

            //错误信息
            dsServer.PraseInfoRow ldrPraseInfo = ldtPraseInfo.NewPraseInfoRow();
            ldrPraseInfo.KeyName = "错误信息";
            ldrPraseInfo.KeyValue = vsErrText;
            ldrPraseInfo.KeyCode = vsErrNum;
            ldtPraseInfo.AddPraseInfoRow(ldrPraseInfo);

            //登录序号
            ldrPraseInfo = ldtPraseInfo.NewPraseInfoRow();
            ldrPraseInfo.KeyName = "登录序列号";
            ldrPraseInfo.KeyValue = vsLogSn;
            ldrPraseInfo.KeyCode = "";
            ldtPraseInfo.AddPraseInfoRow(ldrPraseInfo);

            //注册序号
            ldrPraseInfo = ldtPraseInfo.NewPraseInfoRow();
            ldrPraseInfo.KeyName = "注册序列号";
            ldrPraseInfo.KeyValue = vsRegSn;
            ldrPraseInfo.KeyCode = "";
            ldtPraseInfo.AddPraseInfoRow(ldrPraseInfo);

            //操作建议
            ldrPraseInfo = ldtPraseInfo.NewPraseInfoRow();
            ldrPraseInfo.KeyName = "操作建议";
            ldrPraseInfo.KeyValue = vsCzjy;
            ldrPraseInfo.KeyCode = "";
            ldtPraseInfo.AddPraseInfoRow(ldrPraseInfo);

            return GenInfo(ldtPraseInfo);
        }

        /// <summary>
        /// 打包请求
        /// </summary>
        /// <param name="vInfo"></param>
        /// <returns></returns>
        public string GenInfo(dsServer.PraseInfoDataTable vInfo)
        {
            string lsReturn = "";
            // Each row becomes one Row element with its three values inserted verbatim. The result
            // is a sequence of Row elements with no enclosing root element.
            foreach (dsServer.PraseInfoRow ldr in vInfo.Rows)
            {
                lsReturn += "<Row>";
                lsReturn += "<KeyName>" + ldr.KeyName + "</KeyName>";
                lsReturn += "<KeyValue>" + ldr.KeyValue + "</KeyValue>";
                lsReturn += "<KeyCode>" + ldr.KeyCode + "</KeyCode>";
                lsReturn += "</Row>";
            }
            return lsReturn;
        }
      
        /// <summary>
        /// 添加登录信息
        /// </summary>
        /// <param name="vLogInfo"></param>
        private void AddLogInfo(dsServer.LogInfoDataTable vLogInfo, ref string vsLogSn)
        {
            // The code, text and suggestion here are used only to wrap a failure in building or
            // adding the row.
            string lsErrNum = "105";
            string lsErrText = "TelveDor记录登录信息失败！";
            string lsCzkc = "请联系软件公司，并告知以下信息！";
            try
            {
                dsServer.LogInfoRow ldrLogInfo;

                //增加登录信息
                ldrLogInfo = idsServer.LogInfo.NewLogInfoRow();
                ldrLogInfo.AppHandle = vLogInfo[0].AppHandle;
                ldrLogInfo.BuildVersion =vLogInfo[0].BuildVersion;
                ldrLogInfo.ComputerName = vLogInfo[0].ComputerName;
                ldrLogInfo.DatabaseName = vLogInfo[0].DatabaseName;
                ldrLogInfo.IpAddress = vLogInfo[0].IpAddress;
                // Both times come from the server clock, so the idle purge does not depend on
                // client clocks.
                ldrLogInfo.LogonTime = DateTime.Now;
                ldrLogInfo.LastVisitTime = DateTime.Now;
                vsLogSn = ldrLogInfo.IpAddress + ldrLogInfo.AppHandle;
                ldrLogInfo.LogSn = vsLogSn;
                ldrLogInfo.RegId = vLogInfo[0].RegId;
                ldrLogInfo.ServerName = vLogInfo[0].ServerName;
                ldrLogInfo.SoftTypeId = vLogInfo[0].SoftTypeId;
                ldrLogInfo.SoftTypeName = vLogInfo[0].SoftTypeName;
                ldrLogInfo.SoftVersion = vLogInfo[0].SoftVersion;
                // The row now appears in the shared LogInfo table used by the duplicate and seat
                // checks.
                idsServer.LogInfo.AddLogInfoRow(ldrLogInfo);
            }
            catch (Exception ex)
            {
                // Wraps any failure as error 105 and passes the original message along in the
                // error text.
                throw new Exception(GenInfo(lsErrNum, lsErrText + ex.Message, "", "", lsCzkc));
            }
        }
             
        /// <summary>
        /// 访问服务器
        /// </summary>
        /// <param name="vsLogSn"></param>
        public string VisitServer(string vsLogSn)
        {
            try
            {
                // Acts as a keep-alive. A client that calls this within the four-minute window
                // keeps its session, and an unknown LogSn returns the packed 202 error.
                ModifyLogInfo(vsLogSn, DateTime.Now);
                return "访问服务器成功";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }            
        }

        /// <summary>
        /// 过滤条件中的字符串值转义
        /// </summary>
        /// <param name="vsValue"></param>
        /// <returns></returns>
        private static string FilterValue(string vsValue)
        {
            // A single quote ends a string literal in a DataView filter expression, so it is
            // doubled: "a'b" becomes "a''b". A null input stays null, and concatenation then turns
            // it into an empty literal.
            return vsValue == null ? null : vsValue.Replace("'", "''");
        }

        /// <summary>
        /// 更改登录信息
        /// </summary>
        /// <param name="vsLogSn"></param>
        /// <param name="vdtNow"></param>
        private void ModifyLogInfo(string vsLogSn, DateTime vdtNow)
        {
            // Resets the shared filter; any filter an earlier helper left on this view is
            // replaced.
            idsServer.LogInfo.DefaultView.RowFilter = " LogSn = '" + FilterValue(vsLogSn) + "' ";
            if (idsServer.LogInfo.DefaultView.Count <= 0)
            {
                throw new Exception(
                    GenInfo("202", "没有找到登录序号为〖" + vsLogSn + "〗的登录信息！", vsLogSn, "", "修改登录信息失败，请重新登录！"));
            }
            // Updates only the first matching row. LogSn is built from IP and handle, so it
            // normally matches one session.
            idsServer.LogInfo.DefaultView[0]["LastVisitTime"] = vdtNow;

            if (LogInfoChanged != null)
                LogInfoChanged();
        }

        /// <summary>
        /// 删除登录信息
        /// </summary>
        /// <param name="vsLogSn"></param>
        private void DeleteLogInfo(string vsLogSn)
        {
            idsServer.LogInfo.DefaultView.RowFilter = " Logsn = '" + FilterValue(vsLogSn) + "' ";
            string lsRegId = "";
            // An unknown or empty LogSn matches nothing, so the method does nothing.
            if (idsServer.LogInfo.DefaultView.Count >= 1)
            {
                lsRegId = idsServer.LogInfo.DefaultView[0]["RegId"].ToString();
                // Deletes the session row, which then drops out of the filtered view.
                idsServer.LogInfo.DefaultView[0].Delete();

                //判断是否还有注册号重复的记录
                idsServer.LogInfo.DefaultView.RowFilter = "RegId = '" + FilterValue(lsRegId) + "' ";
                // The filter now selects the remaining sessions of the same registration. When
                // none are left, the registration and its details are removed too. The LogSn
                // filter is gone after this, so callers must set their own filter again.
                if (idsServer.LogInfo.DefaultView.Count <= 0)
                    DeleteRegInfo(lsRegId);
            }
        }

        /// <summary>
        /// 清除过时登录信息
        /// </summary>
        private void ClearTimeOutLogInfo()
        {
            string lsErrNum = "101";
            string lsErrText = "TelveDor未实现〖清除过时登录信息〗功能！";
            string lsLogSn = "";
            string lsRegSn = "";
            string lsCzkc = "请联系软件公司，并告知以下信息！";
            // The cutoff is four minutes before now. A session last seen at 10:00 is purged when
            // this runs at 10:05 (cutoff 10:01), but kept at 10:03 (cutoff 9:59).
            DateTime ldtNow = DateTime.Now.AddMinutes(-4);

            try
            {
                // Walks backwards because DeleteLogInfo can remove rows from the table; rows at
                // lower indexes keep their positions.
                for (int i = idsServer.LogInfo.Count - 1; i >= 0; i--)
                {
                    dsServer.LogInfoRow ldrLogInfo = idsServer.LogInfo[i];
                    if (ldtNow.CompareTo((DateTime)ldrLogInfo.LastVisitTime) > 0)
                    {
                        //删除信息
                        DeleteLogInfo(ldrLogInfo.LogSn);
                    }

                }
            }
            catch (Exception ex)
            {
                lsErrText = "清除过时登录信息失败！" + ex.Message;
                // Any failure during the purge is wrapped as error 101, which stops Logon or
                // Verify before they do anything else.
                throw new Exception(GenInfo(lsErrNum, lsErrText, lsLogSn, lsRegSn, lsCzkc));
            }
        }

        /// <summary>
        /// 检查是否在登录状态，不能重复登录
        /// </summary>
        /// <param name="vLogInfo"></param>
        private void CheckLogonAgain(dsServer.LogInfoDataTable vLogInfo)
        {            
            string lsErrNum = "102";
            string lsErrText = "TelveDor未实现〖检查是否重复登录〗功能！";
            string lsLogSn = "";
            string lsRegSn = "";
            string lsCzkc = "请联系软件公司，并告知以下信息！";
            string lsFilter = "";

            try
            {

                //过滤本机IP不允许重复登录
                lsFilter = " (ComputerName = '" + FilterValue(vLogInfo[0].ComputerName) + "') ";
                // A duplicate must match all five fields: computer name, IP, database name,
                // software type and version. The same machine can still log on to a different
                // database or product.
                lsFilter = lsFilter + " and (IpAddress = '" + FilterValue(vLogInfo[0].IpAddress) + "')";
                lsFilter = lsFilter + " and ( DatabaseName = '" + FilterValue(vLogInfo[0].DatabaseName) + "')";
                lsFilter = lsFilter + " and ( SoftTypeId = '" + FilterValue(vLogInfo[0].SoftTypeId) + "')";
                lsFilter = lsFilter + " and ( SoftVersion = '" + FilterValue(vLogInfo[0].SoftVersion) + "')";
                idsServer.LogInfo.DefaultView.RowFilter = lsFilter;
            }
            catch (Exception ex)
            {
                lsErrText = "检查是否重复登录出错！" + ex.Message;
                throw new Exception(
                    GenInfo(lsErrNum, lsErrText, lsLogSn, lsRegSn, lsCzkc));
            }
            // Runs after the purge in Logon, so a client that ended without Logout can log on
            // again once its old session has been idle for four minutes, as the message advises.
            if (idsServer.LogInfo.DefaultView.Count >= 1)
            {
                lsErrNum = "1021";
                lsErrText = "本机已经登录，如果上次登录异常退出，请等几分钟之后再试！";
                lsCzkc = "不允许重复登录"; 
                throw new Exception(
                    GenInfo(lsErrNum, lsErrText, lsLogSn, lsRegSn, lsCzkc));
            }
        }
        /// <summary>
        /// 检查加密锁客户端数
        /// </summary>
        /// <param name="vsLogSn"></param>
        /// <param name="vsRegId"></param>
        private void CheckLogCount(string vsLogSn, string vsRegId)
        {
            string lsErrNum = "103";
            string lsErrText = "TelveDor未实现〖检查登录站点数〗功能！";
            string lsLogSn = "";
            string lsRegSn = "";
            string lsCzkc = "请联系软件公司，并告知以下信息！";
            int liNum = 0;
            int liRow = 0;
            DataRow[] ldrLogInfo;
            string lsDatabaseName;
            try
            {  
                //取客户端数
                idsServer.RegInfo.DefaultView.RowFilter = " RegId = '" + FilterValue(vsRegId) + "' ";
                // This throw is caught by the catch below and returned as error 103 with the
                // re-logon suggestion set here.
                if (idsServer.RegInfo.DefaultView.Count <= 0)
                {
                    lsCzkc = "请重新登录！";
                    throw new Exception("没有找到注册信息！");
                }
                // A ClientNum that cannot be parsed counts as 0. Since the caller's own session is
                // always counted, any such registration is then rejected.
                if (!int.TryParse(idsServer.RegInfo.DefaultView[0]["ClientNum"].ToString(), out liNum))
                    liNum = 0;

                // Select does not touch DefaultView, so it leaves the RegInfo filter set above in
                // place.
                ldrLogInfo = idsServer.LogInfo.Select(" LogSn = '" + FilterValue(vsLogSn) + "' ");
                if (ldrLogInfo.GetLength(0) <= 0)
                    throw new Exception("没有找到登录信息");
                lsDatabaseName = ldrLogInfo[0]["DatabaseName"].ToString();
                // Counts sessions of this registration on the same database, including the
                // caller's own. Sessions on other databases are not counted.
                liRow = idsServer.LogInfo.Select(
                     " RegId = '" + FilterValue(vsRegId) + "' "
                     + " and DatabaseName = '" + FilterValue(lsDatabaseName) + "' ").GetLength(0);
               
            }
            catch (Exception ex)
            {
                lsErrText = "检查登录站点数失败！" + ex.Message;
                throw new Exception(
                    GenInfo(lsErrNum, lsErrText, lsLogSn, lsRegSn, lsCzkc));
            }
            // For example, with ClientNum 2 a third session on the same database makes liRow 3 > 2
            // and is rejected. Logon's catch then deletes it, so the two earlier sessions keep
            // their seats.
            if (liRow > liNum)
            {
                lsCzkc = "请等待其他计算机退出系统后再登录";
                lsErrText = "已经超出站点数〖" + liNum.ToString() + "〗，不能登录！";
                throw new Exception(
                    GenInfo(lsErrNum, lsErrText, lsLogSn, lsRegSn, lsCzkc));
            }
        }

        /// <summary>
        /// 获取登录序号为vsLogSn的登录信息
        /// </summary>
        /// <param name="vsLogSn"></param>
        /// <returns></returns>
        private dsServer.LogInfoDataTable GetLogInfo(string vsLogSn)
        {
            dsServer.LogInfoDataTable ldtLogInfo = new dsServer.LogInfoDataTable();

            // Throws error 201 with a re-logon suggestion when no session has this LogSn.
            idsServer.LogInfo.DefaultView.RowFilter = " LogSn = '" + FilterValue(vsLogSn) + "' ";
            if (idsServer.LogInfo.DefaultView.Count <= 0)
            {
                throw new Exception(GenInfo("201",
                    "没有找到登录序号为〖" + vsLogSn + "〗的登录信息！",
                    vsLogSn, "", "请重新登录！"));
            }
            // Returns a copy of the matching rows, so callers read a snapshot rather than the
            // shared row.
            ldtLogInfo.Merge(idsServer.LogInfo.DefaultView.ToTable());
            return ldtLogInfo;
        }

        /// <summary>
        /// 添加注册信息
        /// </summary>
        /// <param name="vRegInfo"></param>
        /// <param name="vsRegId"></param>
        private void AddRegInfo(dsServer vRegInfo, ref string vsRegId)
        {
            string lsRegValue = vRegInfo.RegInfo[0].RegValue;
            // The RegId is the MD5 of RegValue with the fixed suffix "RegInfo", converted to bytes
            // and then to Base64. The same RegValue always yields the same RegId.
            byte[] lbRegId = ISoftDog.GetBytes(HashSn(lsRegValue, "RegInfo"));
            vsRegId = Convert.ToBase64String(lbRegId);
            vRegInfo.RegInfo[0].RegId = vsRegId;
            // Detail rows are given the new RegId so that DeleteRegInfo and GetRegInfo find them
            // by RegId.
            foreach (dsServer.RegInfoDetailRow ldr in vRegInfo.RegInfoDetail)
                ldr.RegId = vsRegId;
            
            // Setting LastCheck 20 minutes back puts it outside CheckDog's four-minute window, so
            // the first lock check for a new registration does a full ReadRegInfo.
            vRegInfo.RegInfo[0].LastCheck = DateTime.Now.AddMinutes(-20);
            // Merges the client's rows into the shared tables, from then on looked up by RegId.
            idsServer.RegInfo.Merge(vRegInfo.RegInfo);
            idsServer.RegInfoDetail.Merge(vRegInfo.RegInfoDetail);
        }

        /// <summary>
        /// 更改注册信息
        /// </summary>
        /// <param name="vsRegId"></param>
        /// <param name="vdtNow"></param>
        private void ModifyRegInfo(string vsRegId, DateTime vdtNow)
        {
            // Sets LastCheck on the registration row; throws error 202 when the RegId is not
            // stored.
            idsServer.RegInfo.DefaultView.RowFilter = " RegId = '" + FilterValue(vsRegId) + "' ";
            if (idsServer.RegInfo.DefaultView.Count <= 0)
            {
                throw new Exception(
                    GenInfo("202", "没有找到注册信息！", "", "", "更改最近检查时间失败，请重新登录！"));
            }
            idsServer.RegInfo.DefaultView[0]["LastCheck"] = vdtNow;
        }

        /// <summary>
        /// 删除注册信息
        /// </summary>
        /// <param name="vsRegId"></param>
        private void DeleteRegInfo(string vsRegId)
        {
            //如果有登录信息，就不删除注册信息
            idsServer.LogInfo.DefaultView.RowFilter = " RegId = '" + FilterValue(vsRegId) + "' ";
            // A registration stays while any session still refers to it, so a shared registration
            // is only removed with its last session.
            if (idsServer.LogInfo.DefaultView.Count >= 1)
                return;

            idsServer.RegInfoDetail.DefaultView.RowFilter = "RegId = '" + FilterValue(vsRegId) + "' ";
            // Deletes detail rows from the end of the view, because each deleted row drops out of
            // it.
            for (int i = idsServer.RegInfoDetail.DefaultView.Count - 1; i >= 0; i--)
            {
                idsServer.RegInfoDetail.DefaultView[i].Delete();
            }
            idsServer.RegInfo.DefaultView.RowFilter = "RegId = '" + FilterValue(vsRegId) + "' ";
            if (idsServer.RegInfo.DefaultView.Count >= 1)
                idsServer.RegInfo.DefaultView[0].Delete();
        }

        /// <summary>
        /// 获取描述为vsRegValue的注册信息
        /// </summary>
        /// <param name="vsRegValue"></param>
        /// <returns></returns>
        private dsServer GetRegInfo(string vsRegValue)
        {
            dsServer ldsReturn = new dsServer();
            // Finds the registration by its RegValue text. The filter is then switched to that
            // row's RegId, so every row with the same RegId is copied.
            idsServer.RegInfo.DefaultView.RowFilter = " RegValue = '" + FilterValue(vsRegValue) + "' ";
            if (idsServer.RegInfo.DefaultView.Count >= 1)
            {
                string lsRegId = idsServer.RegInfo.DefaultView[0]["RegId"].ToString();
                idsServer.RegInfo.DefaultView.RowFilter = " RegId = '" + FilterValue(lsRegId) + "' ";
                ldsReturn.RegInfo.Merge(idsServer.RegInfo.DefaultView.ToTable());

                idsServer.RegInfoDetail.DefaultView.RowFilter = "RegId = '" + FilterValue(lsRegId) + "' ";
                ldsReturn.RegInfoDetail.Merge(idsServer.RegInfoDetail.DefaultView.ToTable());
            }

            // When nothing matches, the returned dataset has an empty RegInfo table, which Logon
            // takes as a new registration.
            return ldsReturn;
        }

        /// <summary>
        /// 检查注册信息的有效性
        /// </summary>
        /// <param name="vRegInfo"></param>
        /// <param name="vsRand"></param>
        /// <param name="vsRegSn"></param>
        private void CheckYxq(dsServer vRegInfo, string vsRand, ref string vsRegSn)
        {
            string lsErrNum = "104";
            string lsErrText = "TelveDor未实现〖校验有效期〗功能！";
            string lsCzkc = "请联系软件公司，并告知以下信息！";

            try
            {
                // The date-only Today is compared with YxqStart plus YxqDays. Once today is later
                // than that end, the period is over and only the lock check below can produce the
                // RegSn.
                DateTime ldtNow = DateTime.Today;
                DateTime ldtYxqEnd = vRegInfo.RegInfo[0].YxqStart.AddDays(
                    vRegInfo.RegInfo[0].YxqDays);

                //1.注册信息已过期，校验加密锁
                if (ldtNow.CompareTo(ldtYxqEnd) > 0)
                {
                    lsErrText = "";
                    lsCzkc = "";
                    // The empty text and suggestion mean that a failure in CheckDog reaches the
                    // catch with only CheckDog's own message.
                    vsRegSn = CheckDog(vRegInfo, vsRand);
                    return;
                }

                //2.获取实际生成的校验码
                int liASCII;
                int liCheckLength = 0;
                int liCode;
                String lsSn = "";
                string lsRegSn;
                string lsYxq;
                byte[] lbsRes;
                string lsRegValue;
                // Builds the start date as yyyyMMdd followed by the day count padded to four
                // digits; for example, 30 days adds "0030".
                lsYxq = vRegInfo.RegInfo[0].YxqStart.ToString("yyyyMMdd") +
                    vRegInfo.RegInfo[0].YxqDays.ToString().PadLeft(4, '0');
                lbsRes = ISoftDog.GetBytes(lsYxq);
                // liCheckLength is the sum of all the byte values of that string.
                foreach (byte lbi in lbsRes)
                {
                    liCheckLength = liCheckLength + lbi;
                }
                liASCII = lbsRes.GetLength(0);

                //计算返回校验码
                lsErrText = "";
                lsCzkc = "";
                // For each pair of adjacent bytes, the code is b[i]*b[i+1] + sum*(i+1), and only
                // its last two decimal digits are kept. For example, bytes 50 and 48 with a sum of
                // 600 give 2400+600 = 3000, which becomes "00". n bytes give n-1 two-digit groups.
                for (int i = 0; i < liASCII - 1; i++)
                {
                    liCode = lbsRes[i] * lbsRes[i + 1] + liCheckLength * (i + 1);
                    Math.DivRem(liCode, 100, out liCode);
                    lsSn = lsSn + liCode.ToString().PadLeft(2, '0');
                }
                // Both the client's YxqSn and the computed code are hashed with the same random
                // value, so equal hashes mean equal codes.
                lsRegSn = HashSn(vRegInfo.RegInfo[0].YxqSn, vsRand);
                lsSn = HashSn(lsSn, vsRand);
                lsRegValue = vRegInfo.RegInfo[0].RegValue;
                // When the codes differ, RegValue is first hashed with the validity string. The
                // RegSn built from it is then replaced below by the result of CheckDog.
                if (lsSn != lsRegSn)
                {
                    lsRegValue = HashSn(lsRegValue, lsYxq);//md5 hash 注册序号值
                }
                // When the codes match, the reply serial is the HMAC of RegValue keyed by the
                // client's random value.
                vsRegSn = GenSn(lsRegValue, vsRand);                    //hmacsha256 hash 注册信息
                if (lsSn != lsRegSn)
                {
                    vsRegSn = CheckDog(vRegInfo, vsRand);
                }
                lsErrText = "";
            }
            catch (Exception ex)
            {
                lsErrText = ex.Message + "\n" + lsErrText;
                // Wraps any failure as error 104, including whatever RegSn had been computed
                // before the failure.
                throw new Exception(GenInfo(lsErrNum, lsErrText, "", vsRegSn, lsCzkc));
            }
        }

        /// <summary>
        /// HMACSHA256 校验码
        /// </summary>
        /// <param name="vsRegValue"></param>
        /// <param name="vsRand"></param>
        /// <returns></returns>
        private string GenSn(string vsRegValue, string vsRand)
        {
            string lsErrText = "TelveDor未实现〖生成校验码i〗功能！";
            string lsEnHash="";
        
            try
            {
                // The HMAC key is the bytes of vsRand, and the message is the value followed by
                // vsRand. The 32-byte result is written as 64 upper-case hex characters.
                HMACSHA256 ldcMd5 = new HMACSHA256();
                ldcMd5.Key = ISoftDog.GetBytes(vsRand);
                byte[] data = ldcMd5.ComputeHash(ISoftDog.GetBytes(vsRegValue + vsRand));
           
                foreach (byte lbx in data)
                    lsEnHash += lbx.ToString("X2");    
                return lsEnHash;
            }
            catch (Exception ex)
            {
                lsErrText = "生成校验码失败！" + ex.Message;
                throw new Exception(lsErrText);
            }
        }

        /// <summary>
        /// Hash字符串
        /// </summary>
        /// <param name="vsSn"></param>
        /// <param name="vsRand"></param>
        /// <returns></returns>
        private string HashSn(string vsSn, string vsRand)
        {
            string lsErrText = "TelveDor未实现〖计算Hash值〗功能！";
            string lsHash = "";
            try
            {
                MD5CryptoServiceProvider ldcMd5 = new MD5CryptoServiceProvider();
                // MD5 of the value followed by the second argument. The 16-byte digest is turned
                // into a string with ISoftDog.GetString rather than hex.
                Byte[] data = ldcMd5.ComputeHash(ISoftDog.GetBytes(vsSn + vsRand));
                lsHash = ISoftDog.GetString(data);                 
                return lsHash;
            }
            catch (Exception ex)
            {
                lsErrText = "计算Hash值出错！" + ex.Message;
                throw new Exception(lsErrText);
            }
        }

        /// <summary>
        /// 校验加密锁
        /// </summary>
        /// <param name="vRegInfo"></param>
        /// <param name="vsRand"></param>
        /// <returns></returns>
        private string CheckDog(dsServer vRegInfo, string vsRand)
        {
            #region 校验加密锁

            string lsErrText = "TelveDor未实现〖校验加密锁〗功能！";

            #region 读取加密锁信息
            string lsDateTime = "";
            string lsSnMc;
            string lsReturn = "";

            SoftDogRockey ldob = new SoftDogRockey();
            ushort liAddress = 0;
            ushort liData0 = 0;
            ushort liData1 = 0;
            ushort liData2 = 0;

            uint liProdNo = 0;      //产品号
            long liSeriNo = 0;      //硬件序列号
            // OpenDog returns empty text on success and fills the serial and product numbers used
            // below. Any other text is thrown as the error.
            lsErrText = ((ISoftDog)ldob).OpenDog(vRegInfo.RegInfo[0].SoftTypeId,
                vRegInfo.RegInfo[0].SoftVersion, ref liSeriNo, ref liProdNo);
            if (lsErrText != "")
                throw new Exception(lsErrText);

            // Runs four times with i = 1, 5, 9 and 13, which gives addresses 0, 4, 8 and 12.
            for (int i = 1; i <= 16; i += 4)
            {
                liAddress = (ushort)((i - 1));
                ldob.GetModuleValue((ushort)liSeriNo, liAddress, ref liAddress,
                    ref liData0, ref liData1, ref liData2);
                // The four values returned for each address are added in unpadded lower-case hex.
                // For example, 0x00AB adds "ab", so the length of lsDateTime depends on the
                // values.
                lsDateTime = lsDateTime + Convert.ToString(liAddress, 16) + Convert.ToString(liData0, 16)
                    + Convert.ToString(liData1, 16) + Convert.ToString(liData2, 16);
            }
            #endregion

            #region 锁中信息与注册信息一致
            // The RegSn returned on success is the HMAC of this RegValue.
            lsSnMc = vRegInfo.RegInfo[0].RegValue;
            dsDog ldsDog = new dsDog();
            // A one-row registration with type, version, company and client count, plus the
            // client's detail rows, is passed to ReadRegInfo.
            dsDog.RegInfoRow ldrNew = ldsDog.RegInfo.NewRegInfoRow();
            ldsDog.RegInfo.AddRegInfoRow(ldrNew);
            ldrNew.SoftTypeId = vRegInfo.RegInfo[0].SoftTypeId;
            ldrNew.SoftVersion = vRegInfo.RegInfo[0].SoftVersion;
            ldrNew.CompanyName = vRegInfo.RegInfo[0].CompanyName;
            ldrNew.ClientNum = vRegInfo.RegInfo[0].ClientNum;
            ldsDog.RegInfoDetail.Merge(vRegInfo.RegInfoDetail);

            // When the registration is not stored, this default lies outside the four-minute
            // window below, so the lock data is read in full.
            DateTime ldtLastCheck = DateTime.Now.AddMinutes(-20);
            bool lbChecked = false;
            bool lbQdbzc = false;
            idsServer.RegInfo.DefaultView.RowFilter = " RegId = '" + FilterValue(vRegInfo.RegInfo[0].RegId) + "' ";
            if (idsServer.RegInfo.DefaultView.Count >= 1)
                ldtLastCheck = DateTime.Parse(idsServer.RegInfo.DefaultView[0]["LastCheck"].ToString());

            // Inside the window, lsReturn is set to the lock data itself, so the comparison below
            // passes without calling ReadRegInfo again.
            if (ldtLastCheck.AddMinutes(4) > DateTime.Now)
            {
                lsReturn = lsDateTime;//保证了不会MD5Hash
            }
            else
            {
                lsReturn = ((ISoftDog)ldob).ReadRegInfo(liSeriNo, liProdNo, ldsDog, ref lbQdbzc);
                lbChecked = true;
            }

            // Both strings are written out through WriteTestFile before they are compared.
            ISoftDog.WriteTestFile("注册数据:" + lsReturn);
            ISoftDog.WriteTestFile("加密锁数据:" + lsDateTime);

            // The text is re-hashed only on a mismatch, and that case then throws anyway. On a
            // match the result is the HMAC of RegValue.
            if (lsReturn != lsDateTime)
            {
                lsSnMc = HashSn(lsReturn, vsRand);
            }
            lsSnMc = GenSn(lsSnMc, vsRand);
            if (lsReturn != lsDateTime)
                throw new Exception("注册信息与加密锁注册不一致！");
            #endregion

            // LastCheck is refreshed only after a full ReadRegInfo, which starts a new four-minute
            // window. This relies on the RegId filter set before the check.
            if (idsServer.RegInfo.DefaultView.Count >= 1 && lbChecked)
            {
                idsServer.RegInfo.DefaultView[0]["LastCheck"] = DateTime.Now;
            }

            // Callers use this as the RegSn they return to the client.
            return lsSnMc;
            #endregion
        }
        #endregion
    }
}
