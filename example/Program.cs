/*
 * Publishes one DNS-SD service and keeps it until input ends. ExampleServer calls
 * DNSServiceRegister, then for up to five seconds polls the reference's socket and calls
 * DNSServiceProcessResult only when it is readable. That call runs OnRegisterReply, which records
 * the result and, on success, hands both reference holders to AddPublishedService and raises
 * ServicePublished. On timeout or error, Publish deallocates the reference, frees both holders and
 * raises ServicePublishFailed. Main takes the service type, port, name and key=value pairs, then
 * replaces the TXT record once per input line.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using BelveDex;

namespace Example
{
    // BelveDex's caller: registers the service with DNS-SD and hands it to BonjourServer.
    public unsafe class ExampleServer : BonjourServer
    {
        /// <summary>
        /// Matches C's struct pollfd, an int followed by two shorts, so poll reads the fields at
        /// the offsets it expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        /// <summary>
        /// Native code calls back through this delegate, so the instance must stay referenced for
        /// as long as it may be called.
        /// </summary>
        private delegate void RegisterReply(IntPtr sdRef, UInt32 flags, int errorCode, String name, String regtype, String domain, IntPtr context);

        [DllImport("dnssd.dll")]
        private static extern int DNSServiceRegister(IntPtr sdRef, UInt32 flags, UInt32 interfaceIndex, String name, IntPtr regtype, String domain, String host, ushort port, ushort txtLen, byte* txtRecord, RegisterReply callBack, IntPtr context);

        [DllImport("dnssd.dll")]
        private static extern int DNSServiceRefSockFD(IntPtr sdRef);

        [DllImport("dnssd.dll")]
        private static extern int DNSServiceProcessResult(IntPtr sdRef);

        [DllImport("dnssd.dll")]
        private static extern void DNSServiceRefDeallocate(IntPtr sdRef);

        [DllImport("libc")]
        private static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);

        public ExampleServer(String serviceType, Dictionary<String, Object> txtRecordDictionary)
            : base(serviceType, txtRecordDictionary)
        {
            // Keeping the delegate in a field stops the garbage collector from reclaiming it while
            // the native side still holds it.
            _reply = OnRegisterReply;
            return;
        }

        public void Publish(String name, ushort port)
        {
            PollFd pollFd;
            DateTime deadline = DateTime.Now.AddSeconds(5);

            // Each holder is one pointer-sized unmanaged slot that DNSServiceRegister fills with
            // the new reference; zeroing it lets the cleanup below tell whether a reference was
            // created.
            _sdRefHolder = Marshal.AllocHGlobal(IntPtr.Size);
            _rdRefHolder = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(_sdRefHolder, IntPtr.Zero);
            Marshal.WriteIntPtr(_rdRefHolder, IntPtr.Zero);
            // The port goes out in network byte order: on a little-endian host, 4321 (0x10E1) is
            // passed as 0xE110.
            _replyError = DNSServiceRegister(_sdRefHolder, 0, 0, name, ServiceType(), null, null,
                (ushort)IPAddress.HostToNetworkOrder((short)port), (ushort)txtRecordLength(), txtRecord(), _reply, IntPtr.Zero);
            // A nonzero return means registration failed at once, so marking it replied skips the
            // wait loop.
            _replied = _replyError != 0;

            // Avahi blocks in DNSServiceProcessResult until a reply is there: wait for it with poll
            while (_replied == false && DateTime.Now < deadline)
            {
                pollFd.fd = DNSServiceRefSockFD(Marshal.ReadIntPtr(_sdRefHolder));
                // 1 is POLLIN, which asks whether the socket has data to read.
                pollFd.events = 1;
                pollFd.revents = 0;
                // Each wait lasts at most 100 ms, so the deadline is checked about ten times a
                // second.
                if (poll(ref pollFd, (UIntPtr)1u, 100) > 0)
                {
                    DNSServiceProcessResult(Marshal.ReadIntPtr(_sdRefHolder));
                }
            }

            // Failure covers both a timeout with no reply and a reply that carried an error code.
            if ((_replied == false) || (_replyError != 0))
            {
                if (Marshal.ReadIntPtr(_sdRefHolder) != IntPtr.Zero)
                {
                    DNSServiceRefDeallocate(Marshal.ReadIntPtr(_sdRefHolder));
                }
                Marshal.FreeHGlobal(_sdRefHolder);
                Marshal.FreeHGlobal(_rdRefHolder);
                raise_ServicePublishFailed(new String((sbyte*)ServiceType()));
            }
        }

        /// <summary>
        /// Runs inside DNSServiceProcessResult on the thread that called Publish, so the loop sees
        /// these fields on its next check.
        /// </summary>
        private void OnRegisterReply(IntPtr sdRef, UInt32 flags, int errorCode, String name, String regtype, String domain, IntPtr context)
        {
            _replied = true;
            _replyError = errorCode;
            if (errorCode == 0)
            {
                AddPublishedService(_sdRefHolder, _rdRefHolder, name, domain);
                raise_ServicePublished(new Service(IntPtr.Zero, IntPtr.Zero, name, regtype, domain));
            }
        }

        #region private members
        private RegisterReply _reply;
        private IntPtr _sdRefHolder;
        private IntPtr _rdRefHolder;
        private bool _replied;
        private int _replyError;
        #endregion
    }

    public static class Program
    {
        /// <summary>
        /// Splits each word at its first '=', so "a=b=c" gives a → "b=c". Words with no '=' or
        /// starting with '=' are skipped, and a repeated key keeps its last value.
        /// </summary>
        public static Dictionary<String, Object> Pairs(IEnumerable<String> words)
        {
            Dictionary<String, Object> pairs = new Dictionary<String, Object>();

            foreach (String word in words)
            {
                int split = word.IndexOf('=');
                if (split > 0)
                {
                    pairs[word.Substring(0, split)] = word.Substring(split + 1);
                }
            }
            return (pairs);
        }

        public static void Main(String[] args)
        {
            String line;
            // Needs at least three arguments: type, port and name. Everything after them is read
            // as TXT pairs.
            ExampleServer server = new ExampleServer(args[0], Pairs(new ArraySegment<String>(args, 3, args.Length - 3)));

            server.ServicePublished += service => Console.WriteLine("published: {0} {1} {2}", service.Name(), service.ServiceType(), service.ReplyDomain());
            server.ServicePublishFailed += serviceType => Console.WriteLine("publish failed: {0}", serviceType);
            server.Publish(args[2], UInt16.Parse(args[1]));

            // Stops at an empty line or at end of input, where ReadLine returns null.
            while (String.IsNullOrEmpty(line = Console.ReadLine()) == false)
            {
                Console.WriteLine("UpdateTXTRecord: {0}", server.UpdateTXTRecord(Pairs(line.Split(' '))));
            }
            server.StopPublishing();
            server.Dispose();
        }
    }
}
