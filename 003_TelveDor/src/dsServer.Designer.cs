#pragma warning disable 1591
namespace TelveDor {
    using System;
    using System.Data;

    /// <summary>
    /// 注册（登录）信息数据集
    /// </summary>
    [Serializable]
    public class dsServer : DataSet {
        private LogInfoDataTable tableLogInfo;
        private RegInfoDataTable tableRegInfo;
        private RegInfoDetailDataTable tableRegInfoDetail;
        private PraseInfoDataTable tablePraseInfo;

        public dsServer() {
            this.DataSetName = "dsServer";
            this.tableLogInfo = new LogInfoDataTable();
            this.tableRegInfo = new RegInfoDataTable();
            this.tableRegInfoDetail = new RegInfoDetailDataTable();
            this.tablePraseInfo = new PraseInfoDataTable();
            this.Tables.Add(this.tableLogInfo);
            this.Tables.Add(this.tableRegInfo);
            this.Tables.Add(this.tableRegInfoDetail);
            this.Tables.Add(this.tablePraseInfo);
        }

        public LogInfoDataTable LogInfo {
            get { return this.tableLogInfo; }
        }

        public RegInfoDataTable RegInfo {
            get { return this.tableRegInfo; }
        }

        public RegInfoDetailDataTable RegInfoDetail {
            get { return this.tableRegInfoDetail; }
        }

        public PraseInfoDataTable PraseInfo {
            get { return this.tablePraseInfo; }
        }

        /// <summary>
        /// 登录信息表
        /// </summary>
        public class LogInfoDataTable : TypedTableBase<LogInfoRow> {
            public LogInfoDataTable() {
                this.TableName = "LogInfo";
                foreach (string lsColumn in new string[] { "LogSn", "RegId", "AppHandle", "BuildVersion",
                    "ComputerName", "DatabaseName", "IpAddress", "ServerName", "SoftTypeId", "SoftTypeName", "SoftVersion" })
                    this.Columns.Add(lsColumn, typeof(string));
                this.Columns.Add("LogonTime", typeof(DateTime));
                this.Columns.Add("LastVisitTime", typeof(DateTime));
            }

            public int Count {
                get { return this.Rows.Count; }
            }

            public LogInfoRow this[int index] {
                get { return (LogInfoRow)this.Rows[index]; }
            }

            public LogInfoRow NewLogInfoRow() {
                return (LogInfoRow)this.NewRow();
            }

            public void AddLogInfoRow(LogInfoRow row) {
                this.Rows.Add(row);
            }

            protected override DataTable CreateInstance() {
                return new LogInfoDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new LogInfoRow(builder);
            }

            protected override Type GetRowType() {
                return typeof(LogInfoRow);
            }
        }

        /// <summary>
        /// 注册信息表
        /// </summary>
        public class RegInfoDataTable : TypedTableBase<RegInfoRow> {
            public RegInfoDataTable() {
                this.TableName = "RegInfo";
                foreach (string lsColumn in new string[] { "RegId", "RegValue", "SoftTypeId", "SoftVersion",
                    "CompanyName", "YxqSn" })
                    this.Columns.Add(lsColumn, typeof(string));
                this.Columns.Add("ClientNum", typeof(int));
                this.Columns.Add("YxqDays", typeof(int));
                this.Columns.Add("YxqStart", typeof(DateTime));
                this.Columns.Add("LastCheck", typeof(DateTime));
            }

            public int Count {
                get { return this.Rows.Count; }
            }

            public RegInfoRow this[int index] {
                get { return (RegInfoRow)this.Rows[index]; }
            }

            public RegInfoRow NewRegInfoRow() {
                return (RegInfoRow)this.NewRow();
            }

            public void AddRegInfoRow(RegInfoRow row) {
                this.Rows.Add(row);
            }

            protected override DataTable CreateInstance() {
                return new RegInfoDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new RegInfoRow(builder);
            }

            protected override Type GetRowType() {
                return typeof(RegInfoRow);
            }
        }

        /// <summary>
        /// 注册信息明细表
        /// </summary>
        public class RegInfoDetailDataTable : TypedTableBase<RegInfoDetailRow> {
            public RegInfoDetailDataTable() {
                this.TableName = "RegInfoDetail";
                this.Columns.Add("RegId", typeof(string));
            }

            protected override DataTable CreateInstance() {
                return new RegInfoDetailDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new RegInfoDetailRow(builder);
            }

            protected override Type GetRowType() {
                return typeof(RegInfoDetailRow);
            }
        }

        /// <summary>
        /// 打包（解析）信息表
        /// </summary>
        public class PraseInfoDataTable : TypedTableBase<PraseInfoRow> {
            public PraseInfoDataTable() {
                this.TableName = "PraseInfo";
                this.Columns.Add("KeyName", typeof(string));
                this.Columns.Add("KeyValue", typeof(string));
                this.Columns.Add("KeyCode", typeof(string));
            }

            public int Count {
                get { return this.Rows.Count; }
            }

            public PraseInfoRow this[int index] {
                get { return (PraseInfoRow)this.Rows[index]; }
            }

            public PraseInfoRow NewPraseInfoRow() {
                return (PraseInfoRow)this.NewRow();
            }

            public void AddPraseInfoRow(PraseInfoRow row) {
                this.Rows.Add(row);
            }

            protected override DataTable CreateInstance() {
                return new PraseInfoDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new PraseInfoRow(builder);
            }

            protected override Type GetRowType() {
                return typeof(PraseInfoRow);
            }
        }

        public class LogInfoRow : DataRow {
            internal LogInfoRow(DataRowBuilder rb) : base(rb) {
            }

            public string LogSn {
                get { return (string)this["LogSn"]; }
                set { this["LogSn"] = value; }
            }

            public string RegId {
                get { return (string)this["RegId"]; }
                set { this["RegId"] = value; }
            }

            public string AppHandle {
                get { return (string)this["AppHandle"]; }
                set { this["AppHandle"] = value; }
            }

            public string BuildVersion {
                get { return (string)this["BuildVersion"]; }
                set { this["BuildVersion"] = value; }
            }

            public string ComputerName {
                get { return (string)this["ComputerName"]; }
                set { this["ComputerName"] = value; }
            }

            public string DatabaseName {
                get { return (string)this["DatabaseName"]; }
                set { this["DatabaseName"] = value; }
            }

            public string IpAddress {
                get { return (string)this["IpAddress"]; }
                set { this["IpAddress"] = value; }
            }

            public string ServerName {
                get { return (string)this["ServerName"]; }
                set { this["ServerName"] = value; }
            }

            public string SoftTypeId {
                get { return (string)this["SoftTypeId"]; }
                set { this["SoftTypeId"] = value; }
            }

            public string SoftTypeName {
                get { return (string)this["SoftTypeName"]; }
                set { this["SoftTypeName"] = value; }
            }

            public string SoftVersion {
                get { return (string)this["SoftVersion"]; }
                set { this["SoftVersion"] = value; }
            }

            public DateTime LogonTime {
                get { return (DateTime)this["LogonTime"]; }
                set { this["LogonTime"] = value; }
            }

            public DateTime LastVisitTime {
                get { return (DateTime)this["LastVisitTime"]; }
                set { this["LastVisitTime"] = value; }
            }
        }

        public class RegInfoRow : DataRow {
            internal RegInfoRow(DataRowBuilder rb) : base(rb) {
            }

            public string RegId {
                get { return (string)this["RegId"]; }
                set { this["RegId"] = value; }
            }

            public string RegValue {
                get { return (string)this["RegValue"]; }
                set { this["RegValue"] = value; }
            }

            public string SoftTypeId {
                get { return (string)this["SoftTypeId"]; }
                set { this["SoftTypeId"] = value; }
            }

            public string SoftVersion {
                get { return (string)this["SoftVersion"]; }
                set { this["SoftVersion"] = value; }
            }

            public string CompanyName {
                get { return (string)this["CompanyName"]; }
                set { this["CompanyName"] = value; }
            }

            public string YxqSn {
                get { return (string)this["YxqSn"]; }
                set { this["YxqSn"] = value; }
            }

            public int ClientNum {
                get { return (int)this["ClientNum"]; }
                set { this["ClientNum"] = value; }
            }

            public int YxqDays {
                get { return (int)this["YxqDays"]; }
                set { this["YxqDays"] = value; }
            }

            public DateTime YxqStart {
                get { return (DateTime)this["YxqStart"]; }
                set { this["YxqStart"] = value; }
            }

            public DateTime LastCheck {
                get { return (DateTime)this["LastCheck"]; }
                set { this["LastCheck"] = value; }
            }
        }

        public class RegInfoDetailRow : DataRow {
            internal RegInfoDetailRow(DataRowBuilder rb) : base(rb) {
            }

            public string RegId {
                get { return (string)this["RegId"]; }
                set { this["RegId"] = value; }
            }
        }

        public class PraseInfoRow : DataRow {
            internal PraseInfoRow(DataRowBuilder rb) : base(rb) {
            }

            public string KeyName {
                get { return (string)this["KeyName"]; }
                set { this["KeyName"] = value; }
            }

            public string KeyValue {
                get { return (string)this["KeyValue"]; }
                set { this["KeyValue"] = value; }
            }

            public string KeyCode {
                get { return (string)this["KeyCode"]; }
                set { this["KeyCode"] = value; }
            }
        }
    }
}
#pragma warning restore 1591
