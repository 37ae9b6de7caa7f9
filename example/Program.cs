using BRILATIA;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Example
{
    // Does what a script or gadget host does with BRILATIA.AMCom: Initialize, poll every getter
    // once a second for N seconds (first argument, default 10), then TerminateThreads.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int seconds = args.Length > 0 ? int.Parse(args[0]) : 10;
            AMCom amcom = new AMCom();
            Console.WriteLine("Initialize=" + amcom.Initialize());

            for (int second = 0; second < seconds; second++)
            {
                List<string> readings = new List<string>();
                foreach (MethodInfo getter in typeof(AMCom).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (!getter.Name.StartsWith("Get") && !getter.Name.StartsWith("Show") && getter.Name != "UseSmallFonts") { continue; }
                    int indexes = getter.GetParameters().Length == 0 ? 0 : getter.Name == "GetFanSpeed" ? 6 : 16;
                    if (indexes == 0) { readings.Add(getter.Name + "=" + Call(amcom, getter)); }
                    for (int i = 0; i < indexes; i++)
                    {
                        readings.Add(getter.Name + "(" + i + ")=" + Call(amcom, getter, i));
                    }
                }
                Console.WriteLine(string.Join("; ", readings));
                Thread.Sleep(1000);
            }

            amcom.TerminateThreads();
            return 0;
        }

        // A getter that throws is reported for this poll, as a script host reports a failed call.
        private static string Call(AMCom amcom, MethodInfo getter, params object[] args)
        {
            try
            {
                return Convert.ToString(getter.Invoke(amcom, args));
            }
            catch (TargetInvocationException e)
            {
                return "<" + e.InnerException.GetType().Name + ">";
            }
        }
    }
}
