// 替身：Windows 的 regedit.exe，只做 DBControl 的 RegisterModify 调用的 "regedit.exe /s 文件"：
// 把它写出的 .reg 文件（5.00 版：[键] 行；"名"="串"、dword:、hex:、hex(7): 值；以 '\' 续行）
// 导入 Mono 的注册表（Registry.LocalMachine，即 DBControl 的 Service_Stop 删除的那一处）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace regedit
{
    static class Program
    {
        static int Main(string[] args)
        {
            string lsFile = args.Last(a => a != "/s");
            List<string> lsLines = new List<string>();
            foreach (string lsLine in File.ReadAllLines(lsFile))
            {
                if (lsLines.Count > 0 && lsLines[lsLines.Count - 1].EndsWith("\\"))
                    lsLines[lsLines.Count - 1] = lsLines[lsLines.Count - 1].TrimEnd('\\') + lsLine.Trim();
                else
                    lsLines.Add(lsLine.Trim());
            }

            RegistryKey lrkKey = null;
            foreach (string lsLine in lsLines)
            {
                if (lsLine.StartsWith("[") && lsLine.EndsWith("]"))
                {
                    if (lrkKey != null)
                        lrkKey.Close();
                    string lsKey = lsLine.Substring(1, lsLine.Length - 2);
                    // Only HKEY_LOCAL_MACHINE is accepted here, unlike regedit.exe, which imports
                    // every hive. A deletion header such as [-HKEY_LOCAL_MACHINE\...] also ends up
                    // here and throws instead of deleting the key.
                    if (!lsKey.StartsWith("HKEY_LOCAL_MACHINE\\"))
                        throw new NotSupportedException("只支持 HKEY_LOCAL_MACHINE：" + lsKey);
                    lrkKey = Registry.LocalMachine.CreateSubKey(lsKey.Substring("HKEY_LOCAL_MACHINE\\".Length));
                }
                else if (lsLine.StartsWith("\"") && lrkKey != null)
                {
                    int liPos = 0;
                    string lsName = ReadString(lsLine, ref liPos);
                    string lsValue = lsLine.Substring(lsLine.IndexOf('=', liPos) + 1);
                    // Value deletions (=-) and hex(2) and other hex(n) types match no branch and
                    // are skipped. @ default-value lines never reach this point. regedit.exe
                    // imports or deletes all of them.
                    if (lsValue.StartsWith("\""))
                    {
                        liPos = 0;
                        lrkKey.SetValue(lsName, ReadString(lsValue, ref liPos), RegistryValueKind.String);
                    }
                    else if (lsValue.StartsWith("dword:"))
                        lrkKey.SetValue(lsName, unchecked((int)Convert.ToUInt32(lsValue.Substring(6), 16)), RegistryValueKind.DWord);
                    else if (lsValue.StartsWith("hex(7):"))
                        lrkKey.SetValue(lsName, Encoding.Unicode.GetString(ReadHex(lsValue.Substring(7)))
                            .TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
                    else if (lsValue.StartsWith("hex:"))
                        lrkKey.SetValue(lsName, ReadHex(lsValue.Substring(4)), RegistryValueKind.Binary);
                }
            }
            if (lrkKey != null)
                lrkKey.Close();
            return 0;
        }

        /// <summary>
        /// 读从 vsText[viPos] 的引号开始的串（\\ 与 \" 为转义），viPos 移到结束引号之后
        /// </summary>
        static string ReadString(string vsText, ref int viPos)
        {
            StringBuilder lsb = new StringBuilder();
            for (viPos++; viPos < vsText.Length && vsText[viPos] != '"'; viPos++)
            {
                if (vsText[viPos] == '\\' && viPos + 1 < vsText.Length && (vsText[viPos + 1] == '\\' || vsText[viPos + 1] == '"'))
                    viPos++;
                lsb.Append(vsText[viPos]);
            }
            viPos++;
            return lsb.ToString();
        }

        static byte[] ReadHex(string vsHex)
        {
            return vsHex.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Convert.ToByte(s.Trim(), 16)).ToArray();
        }
    }
}
