/*
 * Exercises the VelleTra client. Its Logon, Verify, VisitServer and Logout calls reach the shared
 * server and return the server's packet, with the check-code row from GenSn appended to Logon and
 * Verify. When the server is down, each call returns its own K-coded packet, and the server is
 * restarted afterwards. Other tests need no server: GenSn, encrypt/decrypt round trips, XmlToTable
 * statement text, packet parsing into typed rows, and reading this machine's CPU id.
 */
using System;
using TelveDor;
using Xunit;

namespace Security.Tests
{
    [Collection("ServerProcess")]
    public class VelleTraServerTests
    {
        private readonly ServerProcess iServer;

        public VelleTraServerTests(ServerProcess vServer)
        {
            iServer = vServer;
        }

        [Fact]
        public void LogonReturnsTheServerAnswerAndTheCheckCode()
        {
            VelleTra.VelleTra lvt = new VelleTra.VelleTra();
            string lsRegInfo = Info.RegInfo("客户端登录", DateTime.Today);

            string lsReturn = lvt.Logon("DRUG", Info.LogInfo("22"), lsRegInfo, "1234");

            Assert.Contains("没有加密锁", lsReturn);
            Assert.Contains("<KeyCode>104</KeyCode>", lsReturn);
            // The answer ends with the check-code row built from the registration value and key,
            // so the caller can verify it.
            Assert.EndsWith(lvt.GenSn("客户端登录", "1234"), lsReturn);
            // Empty log and registration packets give K01 without a server answer.
            Assert.Contains("<KeyCode>K01</KeyCode>", lvt.Logon("DRUG", "", "", "1234"));
        }

        [Fact]
        public void VerifyVisitServerAndLogoutReturnTheServerPackets()
        {
            VelleTra.VelleTra lvt = new VelleTra.VelleTra();
            string lsRegInfo = Info.RegInfo("客户端校验", DateTime.Today);

            string lsVerify = lvt.Verify("DRUG", lsRegInfo, "没有此序号", "1234");

            Assert.Contains("<KeyCode>201</KeyCode>", lsVerify);
            Assert.EndsWith(lvt.GenSn("客户端校验", "1234"), lsVerify);
            Assert.Contains("<KeyCode>202</KeyCode>", lvt.VisitServer("DRUG", "没有此序号"));
            Assert.Contains("<KeyCode>0</KeyCode>", lvt.Logout("DRUG", "没有此序号"));
        }

        [Fact]
        public void WithTheServerStoppedEachCallAnswersItsOwnPacket()
        {
            VelleTra.VelleTra lvt = new VelleTra.VelleTra();
            // Every later test in the collection needs the server, so the finally block restarts
            // it even when an assertion fails.
            iServer.Stop();
            try
            {
                Assert.Contains("<KeyCode>K01</KeyCode>", lvt.Logon("DRUG", Info.LogInfo("33"), Info.RegInfo("停止", DateTime.Today), "1234"));
                Assert.Contains("<KeyCode>K02</KeyCode>", lvt.Verify("DRUG", Info.RegInfo("停止", DateTime.Today), "序号", "1234"));
                Assert.Contains("<KeyCode>K02</KeyCode>", lvt.VisitServer("DRUG", "序号"));
                Assert.Contains("<KeyCode>K03</KeyCode>", lvt.Logout("DRUG", "序号"));
            }
            finally
            {
                iServer.Start();
            }
        }
    }

    public class VelleTraTests
    {
        [Fact]
        public void GenSnPacksTheCheckCodeRow()
        {
            VelleTra.VelleTra lvt = new VelleTra.VelleTra();

            string lsSn = lvt.GenSn("注册信息", "1234");

            // The value is exactly 44 base-64 characters and depends on both the text and the key,
            // but gives the same result when called again with the same inputs.
            Assert.Matches("^<Row><KeyName>验证码F</KeyName><KeyValue>[A-Za-z0-9+/]{44}</KeyValue><KeyCode></KeyCode></Row>$", lsSn);
            Assert.Equal(lsSn, lvt.GenSn("注册信息", "1234"));
            Assert.NotEqual(lsSn, lvt.GenSn("注册信息", "1235"));
            Assert.NotEqual(lsSn, lvt.GenSn("注册信息2", "1234"));
        }

        [Fact]
        public void EncryptThenDecryptGivesTheTextBack()
        {
            VelleTra.VelleTra lvt = new VelleTra.VelleTra();
            string lsEncrypt = "", lsDecrypt = "", lsDeviceNo = "", lsDeviceId = "";

            // An empty return string means success; the result comes back through the ref
            // argument.
            Assert.Equal("", lvt.EncryptInfo("康源药店 Drug-1", "", ref lsEncrypt));
            Assert.NotEqual("康源药店 Drug-1", lsEncrypt);
            Assert.Equal("", lvt.DecryptInfo(lsEncrypt, "", ref lsDecrypt));
            Assert.Equal("康源药店 Drug-1", lsDecrypt);
            Assert.Equal("", lvt.EncryptDeviceId("00000000413FD0C1", ref lsDeviceNo));
            Assert.Equal("", lvt.DecryptDeviceId(lsDeviceNo, ref lsDeviceId));
            Assert.Equal("00000000413FD0C1", lsDeviceId);
        }

        [Fact]
        public void DecryptOfTextThatIsNotBase64ReturnsItsErrorMessage()
        {
            string lsDecrypt = "";
            // Text that is not base-64 makes DecryptInfo return an error message rather than
            // throw.
            Assert.StartsWith("解析10出错！", new VelleTra.VelleTra().DecryptInfo("不是base64", "", ref lsDecrypt));
        }

        [Fact]
        public void XmlToTableQuotesTheTableNameInItsStatement()
        {
            VelleTra.VelleTra lvt = new VelleTra.VelleTra();

            // 这里不支持命名管道（np:），连接立即失败，返回串带出生成的语句
            Assert.EndsWith(";语句:select * From [药品 目录]", lvt.XmlToTable("导入", "np:localhost", "Drug", false, "", "药品 目录"));
            // The statement wraps the table name in brackets, so a name with a space stays one
            // identifier.
            Assert.EndsWith(";语句:select * From [药品 目录]", lvt.XmlToTable_old("导入", "np:localhost", "Drug", false, "", "药品 目录"));
        }

        [Fact]
        public void PraseRegInfoAndPraseLogInfoFillTheTypedColumns()
        {
            DogClient ldc = new DogClient();

            // Covers three cases: XML-special characters in a value round-trip, a leap day parses
            // into YxqStart, and a row whose key matches no column is ignored.
            dsServer.RegInfoRow ldrReg = ldc.PraseRegInfo(Info.RegInfo("注<册>&", new DateTime(2024, 2, 29))
                + Info.Pack("NoSuchColumn", "x")).RegInfo[0];
            dsServer.LogInfoRow ldrLog = ldc.PraseLogInfo(Info.LogInfo("44")).LogInfo[0];

            Assert.Equal("注<册>&", ldrReg.RegValue);
            Assert.Equal(new DateTime(2024, 2, 29), ldrReg.YxqStart);
            Assert.Equal(30, ldrReg.YxqDays);
            Assert.Equal(2, ldrReg.ClientNum);
            // Columns with no matching key stay DBNull.
            Assert.True(ldrReg.IsNull("RegId"));
            Assert.Equal("44", ldrLog.AppHandle);
            Assert.Equal("药店", ldrLog.SoftTypeName);
            Assert.True(ldrLog.IsNull("LogSn"));
        }

        [Fact]
        public void GetDeviceIdReadsThisMachine()
        {
            VelleTra.VelleTra lvt = new VelleTra.VelleTra();
            string lsCpu = "";

            Assert.Equal("", lvt.GetDeviceId("CPU序列号", ref lsCpu));
            // Expects uppercase hex of at least eight characters.
            Assert.Matches("^[0-9A-F]{8,}$", lsCpu);
        }
    }
}
