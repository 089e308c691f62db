using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SqlFilestream
{
    /// <summary>
    /// OpenSqlFilestream of SQL Server Native Client 10.
    /// </summary>
    public static class SqlNativeClient
    {
        public enum DesiredAccess : uint
        {
            READ = 0,
            WRITE = 1
        }

        public enum OpenOptions : uint
        {
            NONE = 0
        }

        // A class, so that the allocation size goes by pointer, as the native function takes it.
        [StructLayout(LayoutKind.Sequential)]
        public class LARGE_INTEGER_SQL
        {
            public Int64 QuadPart;

            public LARGE_INTEGER_SQL(Int64 quadPart)
            {
                QuadPart = quadPart;
            }
        }

        [DllImport("sqlncli10.dll", CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle OpenSqlFilestream(String path, DesiredAccess access, OpenOptions options,
                                                              Byte[] transactionContext, UInt32 transactionContextLength,
                                                              LARGE_INTEGER_SQL allocationSize);
    }
}
