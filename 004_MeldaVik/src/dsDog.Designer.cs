#pragma warning disable 1591
namespace MeldaVik {
    using System;
    using System.Data;

    /// <summary>
    /// 加密锁数据集
    /// </summary>
    [Serializable]
    public class dsDog : DataSet {
        private RegInfoDataTable tableRegInfo;
        private RegInfoDetailDataTable tableRegInfoDetail;

        public dsDog() {
            this.DataSetName = "dsDog";
            this.tableRegInfo = new RegInfoDataTable();
            this.tableRegInfoDetail = new RegInfoDetailDataTable();
            this.Tables.Add(this.tableRegInfo);
            this.Tables.Add(this.tableRegInfoDetail);
        }

        public RegInfoDataTable RegInfo {
            get { return this.tableRegInfo; }
        }

        public RegInfoDetailDataTable RegInfoDetail {
            get { return this.tableRegInfoDetail; }
        }

        /// <summary>
        /// 注册信息表
        /// </summary>
        public class RegInfoDataTable : TypedTableBase<RegInfoRow> {
            public RegInfoDataTable() {
                this.TableName = "RegInfo";
                this.Columns.Add("SoftTypeId", typeof(string));
                this.Columns.Add("SoftVersion", typeof(string));
                this.Columns.Add("CompanyName", typeof(string));
                this.Columns.Add("ClientNum", typeof(int));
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

        public class RegInfoRow : DataRow {
            internal RegInfoRow(DataRowBuilder rb) : base(rb) {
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

            public int ClientNum {
                get { return (int)this["ClientNum"]; }
                set { this["ClientNum"] = value; }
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
    }
}
#pragma warning restore 1591
