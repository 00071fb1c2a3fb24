/*
 * Wraps a Rockey4 hardware key behind a small adapter. ISoftDog gives empty default operations
 * plus static helpers for converting between strings and bytes and for deriving a 20-digit key
 * from MD5. SoftDogRockey overrides open, close and read with calls into the CRockey4Class COM
 * object. Every hardware command passes through Rockey, which turns a COMException into a message
 * built from the command name and the error code; callers either return that text, where empty
 * means success, or throw it. OpenDog must run first to get the handle that CloseDog,
 * GetModuleValue and ReadRegInfo take.
 */
namespace MeldaVik
{
  using System;
  using System.Linq;
  using System.Text;
  using ROCKEY4;
  using System.IO;
  using System.Security.Cryptography;
  /// <summary>
  ///  加密锁适配器接口（及轻量级企业服加密锁）
  /// </summary>
  public class ISoftDog
  {
    /// <summary>
    /// Static and mutable, so one value is shared by every caller; a value of 12 or more makes
    /// GetBytes and GetString use UTF-16 instead of ASCII.
    /// </summary>
    public static double iiVersionNo = 12;// 加密锁版本号
    public string isQdbName = "渠道部";


    /// <summary>
    /// 获取加密锁版本号
    /// </summary>
    /// <returns></returns>
    public static string getVersionNo()
    {
      return "2013";
    }

    /// <summary>
    /// 打开加密锁
    /// </summary>
    /// <param name="vsSoftTypeId">加密锁创建时的主编号</param>
    /// <param name="vsSoftVersion">加密锁创建时的辅编号</param>
    /// <param name="vlDogHandle">加密锁打开句柄</param>
    /// <param name="vlDogId">加密锁ID号</param>
    /// <returns>成功返回串空</returns>
    public virtual string OpenDog(string vsSoftTypeId, string vsSoftVersion, ref long vlDogHandle, ref uint vlDogId)
    {
      return "";
    }
    /// <summary>
    /// 关闭加密锁
    /// </summary>
    /// <param name="vlDogHandle">加密锁打开句柄</param>
    /// <returns>成功返回串空</returns>
    public virtual string CloseDog( long vlDogHandle)
    {
      return "";
    }
    /// <summary>
    /// 读接收方注册信息
    /// </summary>
    /// <param name="vlDogHandle">加密锁打开句柄</param>
    /// <param name="vlDogId">加密锁ID号</param>
    /// <param name="vdsDog">加密锁数据集</param>
    /// <param name="vbQdbzc">入参出参(判断是否渠道部)</param>
    /// <returns></returns>
    public virtual string ReadRegInfo(  long vlDogHandle, uint vlDogId, dsDog vdsDog, ref bool vbQdbzc)
    {
      return "";
    }
    /// <summary>
    /// 写测试日志文件
    /// </summary>
    /// <param name="vsData">写入文本</param>
    public static void WriteTestFile(string vsData)
    {
    }
    /// <summary>
    /// 串转换为BYTE[]
    /// </summary>
    /// <param name="vsData">串</param>
    /// <returns></returns>
    public static byte[] GetBytes(string vsData)
    {
      // With Unicode each char becomes two little-endian bytes, so "AB" gives 4 bytes; ASCII gives
      // 2 bytes and turns non-ASCII chars into '?'.
      if (MeldaVik.ISoftDog.iiVersionNo >= 12)
        return Encoding.Unicode.GetBytes(vsData);
      else
        return Encoding.ASCII.GetBytes(vsData);
    }
    /// <summary>
    /// 串转换为BYTE[]（一致）
    /// </summary>
    /// <param name="vsData">串</param>
    /// <returns></returns>
    public static byte[] SnGetBytes(string vsData)
    {
      return ISoftDog.GetBytes(vsData);
    }
    /// <summary>
    /// BYTE[]转换为串
    /// </summary>
    /// <param name="vData">BYTE[]</param>
    /// <returns></returns>
    public static string GetString(byte[] vData)
    {
      // Must use the same rule as GetBytes, or a round trip through bytes will not give back the
      // original text.
      if (MeldaVik.ISoftDog.iiVersionNo >= 12)
        return Encoding.Unicode.GetString(vData);
      else
        return Encoding.ASCII.GetString(vData);
    }
    /// <summary>
    /// BYTE[]转换为串（一致）
    /// </summary>
    /// <param name="vData">BYTE[]</param>
    /// <returns></returns>
    public static string SnGetString(byte[] vData)
    {
      return  ISoftDog.GetString(vData);
    }
    /// <summary>
    /// MD5 信息摘录
    /// </summary>
    /// <param name="vs_DogId">加密锁ID</param>
    /// <param name="lsRegInfo">原始加密锁注册信息</param>
    /// <param name="lsKey">出参（摘要用于对接通讯系统信息，或服务端校验 )</param>
    /// <returns></returns>
    public static byte[] GenVerifySn(string vs_DogId, string lsRegInfo, ref string lsKey)
    {
      // Cleared first so the out value never keeps the caller's old text.
      lsKey = string.Empty;
      MD5 md5 = MD5.Create();
      // Hashes with Encoding.Default rather than GetBytes, so the digest does not depend on
      // iiVersionNo but does depend on the machine's default code page.
      byte[] data = md5.ComputeHash(Encoding.Default.GetBytes(vs_DogId + lsRegInfo));
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < data.Length; i++)
      {
        // The 16-byte MD5 digest becomes 32 lowercase hex chars, two per byte.
        sb.Append(data[i].ToString("x2"));
      }
      lsKey = sb.ToString();
      // Maps the hex letters a–f to digits so the key is all digits; for example "ab" becomes
      // "35". Several letters share digits with real hex digits, so the key cannot be turned back
      // into the digest.
      lsKey = lsKey.Replace("a", "3");
      lsKey = lsKey.Replace("b", "5");
      lsKey = lsKey.Replace("c", "7");
      lsKey = lsKey.Replace("d", "8");
      lsKey = lsKey.Replace("e", "2");
      lsKey = lsKey.Replace("f", "1");
      // 32 chars are always present here, so taking the first 20 cannot fail; the raw digest is
      // returned separately.
      lsKey = lsKey.Substring(0, 20);
      return data;
    }
  }
  /// <summary>
  /// 加密锁适配器实现类（及轻量级企业服版本）
  /// </summary>
  public  class SoftDogRockey : ISoftDog
  {
    /// <summary>
    /// Command codes passed to DoCmd as its first argument; GetCmdName maps them to readable names
    /// for error messages.
    /// </summary>
    protected const UInt16 RY_FIND = 1;
    protected const UInt16 RY_FIND_NEXT = 2;
    protected const UInt16 RY_OPEN = 3;
    protected const UInt16 RY_CLOSE = 4;
    protected const UInt16 RY_READ = 5;
    protected const UInt16 RY_WRITE = 6;
    protected const UInt16 RY_RANDOM = 7;
    protected const UInt16 RY_SEED = 8;
    protected const UInt16 RY_WRITE_USERID = 9;
    protected const UInt16 RY_READ_USERID = 10;
    protected const UInt16 RY_SET_MOUDLE = 11;
    protected const UInt16 RY_CHECK_MOUDLE = 12;
    protected const UInt16 RY_WRITE_ARITHMETIC = 13;
    protected const UInt16 RY_CALCULATE1 = 14;
    protected const UInt16 RY_CALCULATE2 = 15;
    protected const UInt16 RY_CALCULATE3 = 16;
    protected const UInt16 RY_DECREASE = 17;

    /// <summary>
    /// Created once in the constructor, and every hardware command of this adapter goes through
    /// this single COM object.
    /// </summary>
    protected CRockey4Class iRockey4;

    public SoftDogRockey()
    {
      this.iRockey4 = new CRockey4Class();
    }
    /// <summary>
    /// 获取加密锁操作失败错误代码对应的中文描述
    /// </summary>
    /// <param name="vErrCode">加密锁操作失败的错误代码</param>
    /// <returns>加密锁操作失败错误代码对应的中文描述</returns>
    protected string GetErrInfo(UInt16 vErrCode)
    {
      string lsErrInfo = "";

      // Codes not listed here fall through and give an empty description, so the message from
      // Rockey then ends with "失败，".
      switch (vErrCode)
      {
        case 0x01:
          lsErrInfo = "此机没有并口";
          break;
        case 0x02:
          lsErrInfo = "没安装驱动程序";
          break;
        case 0x03:
          lsErrInfo = "没有加密锁";
          break;
        case 0x4:
          lsErrInfo = "有加密锁，但基本密码错";
          break;
        case 0x05:
          lsErrInfo = "错误的密码或硬件";
          break;
        case 0x06:
          lsErrInfo = "设置硬件 ID 错";
          break;
        case 0x07:
          lsErrInfo = "读写地址或长度有误";
          break;
        case 0x08:
          lsErrInfo = "没有此命令";
          break;
        case 0x09:
          lsErrInfo = "内部错误";
          break;
        case 0x0A:
          lsErrInfo = "读数据错";
          break;
        case 0x0B:
          lsErrInfo = "写数据错";
          break;
        case 0x0C:
          lsErrInfo = "随机数错";
          break;
        case 0x0D:
          lsErrInfo = "种子码错";
          break;
        case 0x0E:
          lsErrInfo = "计算错";
          break;
        case 0x0F:
          lsErrInfo = "在操作前没有打开锁";
          break;
        case 0x10:
          lsErrInfo = "打开的锁太多(>16) ";
          break;
        case 0x11:
          lsErrInfo = "找不到更多的锁";
          break;
        case 0x12:
          lsErrInfo = "没有 Find 直接用了 FindNext";
          break;
        case 0x13:
          lsErrInfo = "递减错";
          break;
        case 0x14:
          lsErrInfo = "算法指令错";
          break;
        case 0x15:
          lsErrInfo = "算法运算符错";
          break;
        case 0x16:
          lsErrInfo = "算法第一条指令含有常数";
          break;
        case 0x17:
          lsErrInfo = "算法最后一条指令含有常数";
          break;
        case 0x18:
          lsErrInfo = "算法中常数值 > 63";
          break;
        case 0x100:
          lsErrInfo = "接收不到";
          break;
        case 0x101:
          lsErrInfo = "打印口忙";
          break;
        case 0x102:
          lsErrInfo = "未知的操作系统";
          break;
        case 0xffff:
          lsErrInfo = "未知错误";
          break;
      }
      return lsErrInfo;
    }
    /// <summary>
    /// 获取加密锁操作命令对应中文描述
    /// </summary>
    /// <param name="vCmd">加密锁操作命令</param>
    /// <returns>加密锁操作命令对应中文描述</returns>
    private string GetCmdName(UInt16 vCmd)
    {
      string lsCmdName = "";

      switch (vCmd)
      {
        case RY_FIND:
          lsCmdName = "找锁";
          break;
        case RY_FIND_NEXT:
          lsCmdName = "找下一把锁";
          break;
        case RY_OPEN:
          lsCmdName = "打开锁";
          break;
        case RY_RANDOM:
          lsCmdName = "产生随机数";
          break;
        case RY_READ:
          lsCmdName = "读锁";
          break;
        case RY_READ_USERID:
          lsCmdName = "读用户 ID";
          break;
        case RY_SEED:
          lsCmdName = "产生种子码";
          break;
        case RY_SET_MOUDLE:
          lsCmdName = "设置模块字";
          break;
        case RY_WRITE:
          lsCmdName = "写锁";
          break;
        case RY_WRITE_ARITHMETIC:
          lsCmdName = "写算法";
          break;
        case RY_WRITE_USERID:
          lsCmdName = "写用户 ID";
          break;
        case RY_CALCULATE1:
          lsCmdName = "计算 1";
          break;
        case RY_CALCULATE2:
          lsCmdName = "计算 2";
          break;
        case RY_CALCULATE3:
          lsCmdName = "计算 3";
          break;
        case RY_CHECK_MOUDLE:
          lsCmdName = "检查模块状态";
          break;
        case RY_CLOSE:
          lsCmdName = "关闭锁";
          break;
        case RY_DECREASE:
          lsCmdName = "递减模块单元";
          break;
      }
      // An unknown command still yields its number, for example "〖(99)〗".
      lsCmdName = "〖" + lsCmdName + "(" + vCmd.ToString() + ")〗";
      return lsCmdName;
    }
    /// <summary>
    /// 打开加密锁
    /// </summary>
    /// <param name="vsSoftTypeId">加密锁创建时的主编号</param>
    /// <param name="vsSoftVersion">加密锁创建时的辅编号</param>
    /// <param name="vlDogHandle">加密锁打开句柄</param>
    /// <param name="vlDogId">加密锁ID号</param>
    /// <returns>成功返回空串</returns>
    public override string OpenDog(string vsSoftTypeId, string vsSoftVersion, ref long vlDogHandle, ref uint vlDogId)
    {
      string lsInfo = "";

      try
      {
        // 变量定义
        UInt32 llp1 = 0;
        UInt32 llp2 = 0;
        UInt32 llp3 = 0;
        UInt16 lp1 = 0;
        UInt16 lp2 = 0;
        UInt16 lp3 = 0;
        UInt16 lp4 = 0;
        UInt16 lhandle = 0;
        object lbBuffer = 0;

        // 密码赋值
        GetPwd(ref lp1, ref lp2, ref lp3, ref lp4);

        // 查找Rockey
        lsInfo = this.Rockey(RY_FIND, ref lhandle, ref llp1, ref llp2,
            ref lp1, ref lp2, ref lp3, ref lp4, ref lbBuffer);
        // Any failure is thrown and caught at the end, so the method returns the message instead
        // of throwing.
        if (lsInfo != "")
          throw new Exception(lsInfo);

        do
        {
          //加密锁ID
          vlDogId = llp1;

          //打开加密锁
          lsInfo = this.Rockey(RY_OPEN, ref lhandle, ref llp1, ref llp2,
              ref lp1, ref lp2, ref lp3, ref lp4, ref lbBuffer);
          if (lsInfo != "")
            throw new Exception(lsInfo);
          // The handle is handed out before the type check; if the check fails, that key is closed
          // and the loop moves on.
          vlDogHandle = lhandle;

          //验证加密锁类型和版本
          lsInfo = this.Rockey(RY_READ_USERID, ref lhandle, ref llp3, ref llp2,
              ref lp1, ref lp2, ref lp3, ref lp4, ref lbBuffer);
          if (lsInfo != "")
            throw new Exception(lsInfo);

          // Packs the main number into the high 16 bits and the secondary number into the low 16
          // bits; for example "3" and "2" give 3*65536+2 = 196610. Non-numeric text makes Convert
          // throw, and the message is then returned. Both numbers must fit in 16 bits or they
          // overlap.
          llp1 = Convert.ToUInt32(vsSoftTypeId) * 65536 + Convert.ToUInt32(vsSoftVersion);
          if (llp1 != llp3)
          {
            // 关闭已经打开的加密锁
            lhandle = (UInt16)vlDogHandle;
            lsInfo = this.Rockey(RY_CLOSE, ref lhandle, ref llp1, ref llp2,
                ref lp1, ref lp2, ref lp3, ref lp4, ref lbBuffer);
            if (lsInfo != "")
              throw new Exception(lsInfo);

            //查找下一把加密锁
            GetPwd(ref lp1, ref lp2, ref lp3, ref lp4);
            lsInfo = this.Rockey(RY_FIND_NEXT, ref lhandle, ref llp1, ref llp2,
                ref lp1, ref lp2, ref lp3, ref lp4, ref lbBuffer);
            // Running out of keys ends the loop with an error, so the loop stops either on a match
            // or here.
            if (lsInfo != "")
              throw new Exception("有加密锁，但是注册的软件类型和版本号不一致。" + lsInfo);
          }
          else
            break;
        }
        while (true);

        return "";
      }
      catch (Exception e)
      {
        return e.Message;
      }
    }
    /// <summary>
    /// 执行加密锁操作命令
    /// </summary>
    /// <param name="vCmd">加密锁操作命令</param>
    /// <param name="vhandle">加密锁操作句柄</param>
    /// <param name="vlp1">长整型参数1</param>
    /// <param name="vlp2">长整型参数2</param>
    /// <param name="vp1">短参数1</param>
    /// <param name="vp2">短参数2</param>
    /// <param name="vp3">短参数3</param>
    /// <param name="vp4">短参数4</param>
    /// <param name="vbBuffer">返回操作结果</param>
    /// <returns>成功返回空串</returns>
    protected string Rockey(UInt16 vCmd, ref UInt16 vhandle,
        ref UInt32 vlp1, ref UInt32 vlp2, ref UInt16 vp1, ref UInt16 vp2, ref UInt16 vp3, ref UInt16 vp4,
        ref object vbBuffer)
    {
      string lsInfo = "";

      try
      {
        // All parameters are by ref, so DoCmd can write results back into the caller's variables,
        // for example the handle or the buffer.
        this.iRockey4.DoCmd(vCmd, ref vhandle, ref vlp1, ref vlp2,
            ref vp1, ref vp2, ref vp3, ref vp4, ref vbBuffer);
        return "";
      }
      catch (System.Runtime.InteropServices.COMException e)
      {
        // Only the low 16 bits of ErrorCode are used for the lookup. For example, an open that
        // fails with code 3 gives "〖打开锁(3)〗失败，没有加密锁". Exceptions other than COMException are not
        // caught here.
        lsInfo = this.GetCmdName(vCmd) + "失败，" +
                                              this.GetErrInfo((UInt16)(e.ErrorCode));
        return lsInfo;
      }
    }
    /// <summary>
    /// 获取加密锁密码
    /// </summary>
    /// <param name="vPw1">短参数1（密码一）</param>
    /// <param name="vPw2">短参数2（密码二）</param>
    /// <param name="vPw3">短参数3（密码三）</param>
    /// <param name="vPw4">短参数4（密码四）</param>
    protected virtual void GetPwd(ref UInt16 vPw1, ref UInt16 vPw2,
        ref UInt16 vPw3, ref UInt16 vPw4)
    {
      // Called before every find and find-next so those commands always start from the same
      // passwords.
      vPw1 = 63244;
      vPw2 = 2872;
      vPw3 = 0;
      vPw4 = 0;
    }
    /// <summary>
    /// 获取加密锁模块计算值
    /// </summary>
    /// <param name="vHandle">加密锁句柄</param>
    /// <param name="vModuleNo">模块编号</param>
    /// <param name="vValue1">出参短参数1</param>
    /// <param name="vValue2">出参短参数2</param>
    /// <param name="vValue3">出参短参数3</param>
    /// <param name="vValue4">出参短参数4</param>
    public void GetModuleValue(UInt16 vHandle, UInt16 vModuleNo, ref UInt16 vValue1,
        ref UInt16 vValue2, ref UInt16 vValue3, ref UInt16 vValue4)
    {
      string lsInfo = "";
      UInt32 llp1 = 0;
      UInt32 llp2 = 0;
      object lbBuffer = 0;
      UInt16 lhandle = 0;

      //模块字选择
      llp1 = 3;
      llp2 = vModuleNo;
      // The outputs are zeroed before the call, since the command fills them by ref.
      vValue1 = 0;
      vValue2 = 0;
      vValue3 = 0;
      vValue4 = 0;

      //读取模块值
      lhandle = vHandle;
      lsInfo = this.Rockey(RY_CALCULATE3, ref lhandle, ref llp1, ref llp2,
          ref vValue1, ref vValue2, ref vValue3, ref vValue4, ref lbBuffer);

      // Errors are thrown as Exception carrying the Rockey message rather than returned as text.
      if (lsInfo != "")
        throw new Exception(lsInfo);
    }
    /// <summary>
    /// 关闭加密锁
    /// </summary>
    /// <param name="vlDogHandle">加密锁打开句柄</param>
    /// <returns>成功返回空串</returns>
    public  sealed override string CloseDog(long vlDogHandle)
    {
      // 变量定义
      UInt32 llp1 = 0;
      UInt32 llp2 = 0;
      UInt16 lp1 = 0;
      UInt16 lp2 = 0;
      UInt16 lp3 = 0;
      UInt16 lp4 = 0;
      UInt16 lhandle = 0;
      object lbBuffer = 0;

      //操作句柄
      lhandle = (UInt16)vlDogHandle;

      // 关闭Rockey
      return this.Rockey(RY_CLOSE, ref lhandle, ref llp1, ref llp2,
          ref lp1, ref lp2, ref lp3, ref lp4, ref lbBuffer);
    }
    /// <summary>
    /// 读加密锁注册信息
    /// </summary>
    /// <param name="vlDogHandle">加密锁打开句柄</param>
    /// <param name="vlDogId">加密锁ID号</param>
    /// <param name="vdsDog">加密锁数据集</param>
    /// <param name="vbQdbzc">入参出参(判断是否渠道部)</param>
    /// <returns>注册信息序列号</returns>
    public sealed override string ReadRegInfo( long vlDogHandle, uint vlDogId, dsDog vdsDog,
        ref bool vbQdbzc)
    {
      // 变量定义
      string lsInfo = "";
      string lsSn = "";
      UInt32 llp1 = 0;
      UInt32 llp2 = 0;
      UInt16 lp1 = 0;
      UInt16 lp2 = 0;
      UInt16 lp3 = 0;
      UInt16 lp4 = 0;
      UInt16 lhandle = 0;
      object lbBuffer = 0;

      llp1 = 0;
      llp2 = 0;
      lp1 = 0;
      lp2 = 0;
      lp3 = 0;
      lp4 = 0;

      //读用户数据
      lhandle = (UInt16)vlDogHandle;
      // The buffer starts as a string and the read command replaces it through the by-ref object
      // parameter.
      lbBuffer = "";
      // The read runs with lp1 at 0 and lp2 at 16, the other parameters staying at zero.
      lp2 = 16;
      lsInfo = this.Rockey(RY_READ, ref lhandle, ref llp1, ref llp2, ref lp1, ref lp2, ref lp3,
                      ref lp4, ref lbBuffer);

      // { 读用户数据出错}
      if (lsInfo != "")
        throw new Exception(lsInfo);

      // The cast throws InvalidCastException if the COM call left something other than a byte
      // array in the buffer.
      byte[] lbaBuffer = (byte[])lbBuffer;
      StringBuilder lSB = new StringBuilder();
      for (int i = 0; i < lbaBuffer.Length; i++)
      {
        lSB.Append(lbaBuffer[i].ToString("x2"));
      }
      lsSn = lSB.ToString();

      //替换字母为数字
      lsSn = lsSn.Replace("a", "3");
      lsSn = lsSn.Replace("b", "5");
      lsSn = lsSn.Replace("c", "7");
      lsSn = lsSn.Replace("d", "8");
      lsSn = lsSn.Replace("e", "2");
      lsSn = lsSn.Replace("f", "1");
      // Needs at least 10 buffer bytes (20 hex chars); with a shorter buffer Substring throws
      // ArgumentOutOfRangeException.
      lsSn = lsSn.Substring(0, 20);
      return lsSn;
    }
    /// <summary>
    /// 写算法序列号
    /// </summary>
    /// <param name="vlp1">长整型参数</param>
    /// <param name="vp1">短参数1</param>
    /// <param name="vp2">短参数2</param>
    /// <param name="vp3">短参数3</param>
    /// <param name="vp4">短参数4</param>
    /// <returns>成功返回空串</returns>
    protected string RockeySeed(ref UInt32 vlp1,
        ref UInt16 vp1, ref UInt16 vp2, ref UInt16 vp3, ref UInt16 vp4)
    {
      // Both the HMAC key and the message are the decimal text of vlp1 encoded through GetBytes,
      // so the bytes depend on iiVersionNo.
      HMACMD5 md5 = new HMACMD5(MeldaVik.ISoftDog.GetBytes(vlp1.ToString()));
      byte[] data = md5.ComputeHash(SnGetBytes(vlp1.ToString()));
      // Returns an empty string on every path that does not throw.
      return "";
    }
  }
}
