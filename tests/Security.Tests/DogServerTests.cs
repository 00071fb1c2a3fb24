/*
 * Checks the dongle-backed logon service two ways: through the running server, via the client that
 * DogClient.GetDogServer returns, and by calling DogServer directly in-process. With no dongle
 * present, the logons here end in a code-104 error packet and no registration or login rows are
 * kept. Unknown serials give 201 from Verify, 202 from VisitServer and a code-0 packet from
 * Logout.
 */
using System;
using MeldaVik;
using TelveDor;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Joins the shared ServerProcess fixture, so the server is already running and its console
    /// output can be awaited.
    /// </summary>
    [Collection("ServerProcess")]
    public class DogServerProgramTests
    {
        private readonly ServerProcess iServer;

        public DogServerProgramTests(ServerProcess vServer)
        {
            iServer = vServer;
        }

        [Fact]
        public void LogonOverWcfIsRefusedByTheDongleCheckAndTheStationsArePrinted()
        {
            DogClient ldc = new DogClient();
            // The registration starts a year back; the log row comes from a separate packet and is
            // merged in before the station fields are set.
            dsServer lds = ldc.PraseRegInfo(Info.RegInfo("程序登录", DateTime.Today.AddYears(-1)));
            lds.LogInfo.Merge(ldc.PraseLogInfo(Info.LogInfo("11")).LogInfo);
            lds.LogInfo[0].ComputerName = "PC1";
            lds.LogInfo[0].IpAddress = "127.0.0.1";

            string lsReturn = DogClient.GetDogServer().Logon(lds, "1234");

            Assert.StartsWith("<Row><KeyName>错误信息</KeyName><KeyValue>〖找锁(1)〗失败，没有加密锁", lsReturn);
            Assert.Contains("<KeyCode>104</KeyCode>", lsReturn);
            // Waits for the server's console line reporting zero registrations and zero logged-in
            // stations, which confirms the refused logon left nothing behind.
            Assert.True(iServer.WaitFor("注册信息 0 条，登录站点 0 个"));
        }

        [Fact]
        public void VerifyVisitServerAndLogoutOfAnUnknownLogin()
        {
            IDogServer lds = DogClient.GetDogServer();
            dsServer ldsReg = new DogClient().PraseRegInfo(Info.RegInfo("未登录", DateTime.Today));

            Assert.Contains("<KeyCode>201</KeyCode>", lds.Verify(ldsReg, "没有此序号", "1234"));
            Assert.Contains("<KeyCode>202</KeyCode>", lds.VisitServer("没有此序号"));
            // Per GenInfo's argument order (code, message, login serial, registration serial,
            // advice), the expected logout packet carries code 0 with the unknown serial as login
            // serial.
            Assert.Equal(new DogServer().GenInfo("0", "", "没有此序号", "", ""), lds.Logout("没有此序号"));
        }
    }

    public class DogServerTests
    {
        /// <summary>
        /// Uses vsRegValue as both the app handle and the computer name, so each call produces
        /// distinct rows.
        /// </summary>
        private static dsServer NewLogon(string vsRegValue, DateTime vdtYxqStart)
        {
            DogClient ldc = new DogClient();
            dsServer lds = ldc.PraseRegInfo(Info.RegInfo(vsRegValue, vdtYxqStart));
            lds.LogInfo.Merge(ldc.PraseLogInfo(Info.LogInfo(vsRegValue)).LogInfo);
            lds.LogInfo[0].ComputerName = vsRegValue;
            lds.LogInfo[0].IpAddress = "127.0.0.1";
            return lds;
        }

        [Fact]
        public void ExpiredAndUnexpiredRegistrationsBothReachTheDongleCheckAndAreNotKept()
        {
            DogServer lds = new DogServer();
            foreach (DateTime ldtStart in new[] { DateTime.Today.AddYears(-1), DateTime.Today })
            {
                // The year goes into the registration value so the expired and current runs do not
                // collide.
                string lsReturn = lds.Logon(NewLogon("注册" + ldtStart.Year, ldtStart), "1234");

                Assert.Contains("没有加密锁", lsReturn);
                Assert.Contains("<KeyCode>104</KeyCode>", lsReturn);
                Assert.Equal(0, lds.GetLogInfo().RegInfo.Count);
                Assert.Equal(0, lds.GetLogInfo().LogInfo.Count);
            }
        }

        [Fact]
        public void GenInfoPacksTheFourRows()
        {
            // Only the first row carries the code; the other three rows have empty KeyCode
            // elements.
            Assert.Equal("<Row><KeyName>错误信息</KeyName><KeyValue>出错</KeyValue><KeyCode>104</KeyCode></Row>"
                + "<Row><KeyName>登录序列号</KeyName><KeyValue>L1</KeyValue><KeyCode></KeyCode></Row>"
                + "<Row><KeyName>注册序列号</KeyName><KeyValue>R1</KeyValue><KeyCode></KeyCode></Row>"
                + "<Row><KeyName>操作建议</KeyName><KeyValue>重新登录</KeyValue><KeyCode></KeyCode></Row>",
                new DogServer().GenInfo("104", "出错", "L1", "R1", "重新登录"));
        }

        [Fact]
        public void SoftDogRockeyReportsTheMissingDongle()
        {
            SoftDogRockey ldob = new SoftDogRockey();
            long llHandle = 0;
            uint liDogId = 0;
            ushort liValue = 0;

            // The handle stays 0 because opening fails; CloseDog is still called with it.
            Assert.Equal("〖找锁(1)〗失败，没有加密锁", ldob.OpenDog("1", "1", ref llHandle, ref liDogId));
            Assert.Equal("〖关闭锁(4)〗失败，没有加密锁", ldob.CloseDog(llHandle));
            // Unlike OpenDog and CloseDog, which return their failure text, GetModuleValue throws
            // a plain Exception carrying the message.
            Exception lex = Assert.Throws<Exception>(() => ldob.GetModuleValue(0, 0, ref liValue, ref liValue, ref liValue, ref liValue));
            Assert.Equal("〖计算 3(16)〗失败，没有加密锁", lex.Message);
        }
    }
}
