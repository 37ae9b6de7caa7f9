/*
 * Sizes every array to its SizeConst so marshaling accepts it, then parses each argument into its
 * field, with number lists split on commas in invariant culture, and exits with 1 on an unknown
 * field or a missing '='.
 */
using BRILATIA;
using System;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MonitorFeed
{
    // Stand-in for the hardware monitor: writes one PIPE_TRANSMISSON_t, built from Field=value
    // arguments, into \\.\pipe\AMComPipe as one 2048-byte message. Fields not named are zero.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            object message = new PIPE_TRANSMISSON_t();
            foreach (FieldInfo field in typeof(PIPE_TRANSMISSON_t).GetFields())
            {
                if (field.FieldType.IsArray)
                {
                    field.SetValue(message, Array.CreateInstance(field.FieldType.GetElementType(), field.GetCustomAttribute<MarshalAsAttribute>().SizeConst));
                }
            }

            foreach (string arg in args)
            {
                string[] pair = arg.Split(new[] { '=' }, 2);
                FieldInfo field = typeof(PIPE_TRANSMISSON_t).GetField(pair[0]);
                if (field == null || pair.Length < 2)
                {
                    Console.Error.WriteLine("not a Field=value of PIPE_TRANSMISSON_t: " + arg);
                    return 1;
                }
                if (field.FieldType == typeof(char[]))
                {
                    pair[1].ToCharArray().CopyTo((char[])field.GetValue(message), 0);
                }
                else if (field.FieldType.IsArray)
                {
                    double[] values = pair[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    values.CopyTo((double[])field.GetValue(message), 0);
                }
                else
                {
                    field.SetValue(message, Convert.ChangeType(pair[1], field.FieldType, CultureInfo.InvariantCulture));
                }
            }

            byte[] bytes = new byte[Marshal.SizeOf(typeof(PIPE_TRANSMISSON_t))];
            GCHandle pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(message, pinned.AddrOfPinnedObject(), false);
            pinned.Free();

            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "AMComPipe"))
            {
                pipe.Connect(5000);
                pipe.Write(bytes, 0, bytes.Length);
            }
            return 0;
        }
    }
}
