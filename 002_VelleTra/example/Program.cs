/*
 * Runs the IVelleTra method named by the first argument on a new VelleTra, converting the
 * remaining arguments to its parameter types, then prints the return value and the final value of
 * each ref parameter.
 */
using System;
using System.Reflection;

namespace VelleTra
{
    /// <summary>
    /// 示例调用程序：代替 COM 调用方，用法 VelleTraExample 方法名 参数…
    /// 创建 VelleTra.VelleTra，调用 IVelleTra 中同名方法，打印返回串及各 ref 出参
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            MethodInfo lmiMethod = args.Length > 0 ? typeof(IVelleTra).GetMethod(args[0]) : null;
            if (lmiMethod == null)
            {
                Console.WriteLine("用法：VelleTraExample 方法名 参数…（方法名为 IVelleTra 的方法）");
                return 1;
            }
            ParameterInfo[] lpiParams = lmiMethod.GetParameters();
            object[] loArgs = new object[lpiParams.Length];
            for (int i = 0; i < lpiParams.Length; i++)
            {
                Type ltType = lpiParams[i].ParameterType.IsByRef ? lpiParams[i].ParameterType.GetElementType() : lpiParams[i].ParameterType;
                // A missing argument becomes an empty string; it converts to string but throws
                // FormatException for a numeric type. For example, args {"Foo","7"} against
                // Foo(int a, ref string b) give a=7 and b="".
                loArgs[i] = Convert.ChangeType(i + 1 < args.Length ? args[i + 1] : "", ltType);
            }
            Console.WriteLine(lmiMethod.Invoke(new VelleTra(), loArgs));
            for (int i = 0; i < lpiParams.Length; i++)
                if (lpiParams[i].ParameterType.IsByRef)
                    Console.WriteLine(lpiParams[i].Name + "=" + loArgs[i]);
            return 0;
        }
    }
}
