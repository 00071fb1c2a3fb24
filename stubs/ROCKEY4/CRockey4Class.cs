// 替身：Rockey4 加密锁驱动的 COM 类 CRockey4Class（设备驱动，无法在此获得）。
// 本机没有插加密锁：每条命令都像驱动在无锁时那样失败，抛出 ErrorCode 为 3（没有加密锁）的 COMException。
// 不含加密锁存储区，也不接受任何密码。
namespace ROCKEY4
{
    using System;
    using System.Runtime.InteropServices;

    public class CRockey4Class
    {
        /// <summary>
        /// 执行加密锁命令
        /// </summary>
        public void DoCmd(UInt16 vCmd, ref UInt16 vhandle, ref UInt32 vlp1, ref UInt32 vlp2,
            ref UInt16 vp1, ref UInt16 vp2, ref UInt16 vp3, ref UInt16 vp4, ref object vbBuffer)
        {
            throw new COMException("没有加密锁", 3);
        }
    }
}
