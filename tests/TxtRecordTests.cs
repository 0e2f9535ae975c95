/*
 * Reads BonjourServer's TXT buffer straight from memory to check its byte layout. Also checks that
 * failed builds and repeated Dispose calls leave no pointer behind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using BelveDex;
using Xunit;

namespace BelveDex.Tests
{
    public unsafe class TxtRecordTests
    {
        private static String Record(BonjourServer server)
        {
            // Copies txtRecordLength bytes from the txtRecord pointer and decodes them as UTF-8.
            byte[] bytes = new byte[server.txtRecordLength()];
            Marshal.Copy((IntPtr)server.txtRecord(), bytes, 0, bytes.Length);
            return (Encoding.UTF8.GetString(bytes));
        }

        [Fact]
        public void BuildsLengthPrefixedEntriesAndSkipsUnsupportedValues()
        {
            Dictionary<String, Object> txt = new Dictionary<String, Object>();
            txt["txtvers"] = "1";
            txt["data"] = new byte[] { 0x41, 0x42 };
            txt["count"] = 3;

            using (BonjourServer server = new BonjourServer("_bdx._tcp", txt))
            {
                // Each entry is preceded by its length byte: "txtvers=1" is 9 bytes and "data=AB"
                // is 7. The byte array appears raw, and the int entry is left out.
                Assert.Equal("\u0009txtvers=1\u0007data=AB", Record(server));

                Assert.True(server.UpdateTXTRecord(new Dictionary<String, Object> { { "a", "b" } }));
                // An update replaces the whole record: "a=b" is 3 bytes.
                Assert.Equal("\u0003a=b", Record(server));
            }
        }

        // a dictionary that the record can't be built from, and a second Dispose, free nothing twice
        [Fact]
        public void FailedRecordAndSecondDisposeFreeEachBufferOnce()
        {
            Dictionary<String, Object> bad = new Dictionary<String, Object> { { "a", null } };
            Service service = new Service(IntPtr.Zero, IntPtr.Zero, "belvedex", "_bdx._tcp", "local.");

            Assert.Throws<NullReferenceException>(() => new BonjourServer("_bdx._tcp", bad));
            // Forcing a collection runs the half-built server's finalizer inside this test.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            BonjourServer server = new BonjourServer("_bdx._tcp", new Dictionary<String, Object>());
            Assert.Throws<NullReferenceException>(() => server.UpdateTXTRecord(bad));
            // After a failed update, the record pointer is expected to be null.
            Assert.True(server.txtRecord() == null);
            Assert.True(server.UpdateTXTRecord(new Dictionary<String, Object>()));
            server.Dispose();
            Assert.True(server.txtRecord() == null);
            server.Dispose();

            // UnmanagedName is called before the double Dispose.
            service.UnmanagedName();
            service.Dispose();
            service.Dispose();
        }
    }
}
