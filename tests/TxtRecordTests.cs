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
                Assert.Equal("\u0009txtvers=1\u0007data=AB", Record(server));

                Assert.True(server.UpdateTXTRecord(new Dictionary<String, Object> { { "a", "b" } }));
                Assert.Equal("\u0003a=b", Record(server));
            }
        }
    }
}
