/*
 * Txt runs avahi-browse and extracts one service's TXT strings, and WaitForTxt re-reads until they
 * match or it gives up. Publish starts each test from a service with record a=1 on port 4321 that
 * is already confirmed visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BelveDex;
using Example;
using Xunit;

namespace BelveDex.Tests
{
    // Publishes through the example's caller against the running Avahi daemon, and reads back with avahi-browse.
    public class PublishTests
    {
        private const String Type = "_bdx._tcp";

        // NAME's TXT strings as the daemon lists them, sorted, or null once it does not list NAME
        private static String Txt(String name)
        {
            // avahi-browse -rt can wait for good on a service withdrawn while it resolves: timeout ends it
            ProcessStartInfo info = new ProcessStartInfo("timeout", "2 avahi-browse -rtp " + Type);
            // Output can only be redirected when shell execution is off.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process browse = Process.Start(info))
            {
                foreach (String line in browse.StandardOutput.ReadToEnd().Split('\n'))
                {
                    String[] fields = line.Split(';');
                    // In parsable output, a resolved entry is a line starting with "=" with ten
                    // semicolon-separated fields; field 3 is the name and field 9 holds the quoted
                    // TXT strings.
                    if (fields.Length == 10 && fields[0] == "=" && fields[3] == name)
                    {
                        // Sorting makes the result independent of the daemon's order: "\"y=22\"
                        // \"x=1\"" becomes "\"x=1\" \"y=22\"".
                        return (String.Join(" ", fields[9].Split(' ').OrderBy(s => s)));
                    }
                }
            }
            return (null);
        }

        private static String WaitForTxt(String name, String expected)
        {
            String txt = Txt(name);
            // Up to 20 more reads 250 ms apart. The last value is returned even if it never
            // matched, so the assertion shows what was listed.
            for (int ii = 0; ii < 20 && txt != expected; ii++)
            {
                Thread.Sleep(250);
                txt = Txt(name);
            }
            return (txt);
        }

        private static ExampleServer Publish(String name)
        {
            ExampleServer server = new ExampleServer(Type, Program.Pairs(new String[] { "a=1" }));
            server.Publish(name, 4321);
            Assert.Equal("\"a=1\"", WaitForTxt(name, "\"a=1\""));
            return (server);
        }

        [Fact]
        public void UpdateSendsTheNewTxtRecord()
        {
            using (ExampleServer server = Publish("belvedex-update"))
            {
                Assert.True(server.UpdateTXTRecord(Program.Pairs(new String[] { "x=1", "y=22" })));
                Assert.Equal("\"x=1\" \"y=22\"", WaitForTxt("belvedex-update", "\"x=1\" \"y=22\""));
                server.StopPublishing();
            }
        }

        [Fact]
        public void StopWithdrawsTheServiceOnce()
        {
            using (ExampleServer server = Publish("belvedex-stop"))
            {
                server.StopPublishing();
                // Waiting for null means waiting until no resolved entry for the name is listed.
                Assert.Null(WaitForTxt("belvedex-stop", null));
                // A second stop after withdrawal must not throw.
                server.StopPublishing();
            }
        }

        [Fact]
        public void PublishRaisesPublishedOrFailed()
        {
            List<String> events = new List<String>();

            using (ExampleServer server = new ExampleServer(Type, new Dictionary<String, Object>()))
            {
                server.ServicePublished += service => events.Add(service.Name() + " " + service.ServiceType() + " " + service.ReplyDomain());
                server.Publish("belvedex-events", 4321);
                server.StopPublishing();
            }
            using (ExampleServer server = new ExampleServer("bad", new Dictionary<String, Object>()))
            {
                server.ServicePublished += service => events.Add(service.Name());
                server.ServicePublishFailed += serviceType => events.Add("failed " + serviceType);
                server.Publish("belvedex-bad", 4321);
            }
            // The daemon reports the type and domain with a trailing dot. The "bad" type yields
            // only the failure event, carrying the type as given.
            Assert.Equal(new String[] { "belvedex-events _bdx._tcp. local.", "failed bad" }, events);
        }
    }
}
