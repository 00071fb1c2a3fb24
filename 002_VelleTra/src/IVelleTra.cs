/*
 * Declares the COM dispatch interface that VelleTra implements, with fixed DispIds 1 to 12,
 * covering logon, verify, visit and logout calls, DES-based text and device-id encryption,
 * hardware id lookup and an XML-to-table import.
 */
using System;
using System.Runtime.InteropServices;



namespace VelleTra
{
    /// <summary>
    /// COM clients bind to this GUID and to the DispId numbers, so changing either stops existing
    /// late-bound callers from finding these methods.
    /// </summary>
    [GuidAttribute("F92D5060-E56E-42e3-938F-13AA1D02D18A")]
    public interface IVelleTra
    {
        [DispId(1)]
        string Logon(string vsServerName,string vsLogInfo,String vsRegInfo, String vsRand);
        [DispId(2)]
        string Verify(string vsServerName, String vsRegInfo,string vsLogSn, string vsRand);
        [DispId(3)]
        string Logout(string vsServerName, string vsLogSn);

        [DispId(4)]
        string ConnectServer(string vsServerName);

        [DispId(5)]
        string Logon20100729(string vsHostName,string vsServerName,string vsLogInfo, String vsRegInfo, String vsRand);
        
        //加解密
        [DispId(6)]
        string EncryptInfo(string vsInfo, string vsInfoType, ref string vsEncrypt);
        [DispId(7)]
        string DecryptInfo(string vsInfo, string vsInfoType, ref string vsDecrypt);

        [DispId(8)]
        string VisitServer(string vsServerName, string vsLogSn); 

        /// <summary>
        /// In the implementation, every method with a ref parameter returns an empty string on
        /// success and places its result in that parameter, while a non-empty return is an error
        /// text.
        /// </summary>
        [DispId(9)]
        string GetDeviceId(string vsDeviceType, ref string vsDeviceId);

        [DispId(10)]
        string EncryptDeviceId(string vsDeviceId, ref string vsEncryptNo);
        [DispId(11)]
        string DecryptDeviceId(string vsEncryptNo, ref string vsDeviceId);

        //数据库连接获取数据
        [DispId(12)]
        string XmlToTable(string vsInfo, string vsServerName, string vsDbName, Boolean vbAll, string vsFileName, string vsTableName);


    }
}
