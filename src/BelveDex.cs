/*
 * Wraps DNS Service Discovery publishing on top of the native dnssd library. A Bonjour instance
 * owns an unmanaged ANSI copy of a service type. BonjourServer extends it with a TXT record,
 * encoded into length-prefixed key=value entries and copied into a calloc buffer, and with a list
 * of Service objects that callers add once the native layer has registered them. UpdateTXTRecord
 * re-encodes that buffer and pushes it to each published service, and StopPublishing removes and
 * deallocates them. Each class frees its unmanaged memory from both Dispose and its finalizer,
 * zeroing every pointer so repeated cleanup does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using DorteTix;

namespace BelveDex
{
    /// <summary>
    /// P/Invoke entry points into the C runtime allocator and the DNS-SD library; the TXT buffer
    /// and the reference blocks that Service frees go through this calloc/free pair.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void* calloc(UIntPtr num, UIntPtr size);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void free(void* memblock);

        /// <summary>
        /// Replaces the data of an existing record; a zero record reference selects the
        /// registration's primary TXT record, which is how BonjourServer calls it.
        /// </summary>
        [DllImport("dnssd.dll")]
        internal static extern int DNSServiceUpdateRecord(IntPtr sdRef, IntPtr recordRef, UInt32 flags, ushort rdlen, void* rdata, UInt32 ttl);

        [DllImport("dnssd.dll")]
        internal static extern int DNSServiceRemoveRecord(IntPtr sdRef, IntPtr recordRef, UInt32 flags);

        /// <summary>
        /// Releases the service reference and ends its registration, so it must be the last call
        /// made with that reference.
        /// </summary>
        [DllImport("dnssd.dll")]
        internal static extern void DNSServiceRefDeallocate(IntPtr sdRef);
    }
}

namespace BelveDex
{
    /// <summary>
    /// Holds one published service: its native service and record reference blocks, its names, and
    /// lazily created ANSI copies of those names. It takes ownership of both reference blocks and
    /// releases them with the C runtime free, so they must come from calloc or malloc.
    /// </summary>
    public unsafe class Service : IDisposable
    {
        public Service(IntPtr sdRef, IntPtr rdRef, String serviceName, String serviceType, String _replyDomain)
        {
            _sdRef = sdRef;
            _rdRef = rdRef;
            _serviceName = serviceName;
            _serviceType = serviceType;
            this._replyDomain = _replyDomain;
            return;
        }


        /// <summary>
        /// Fallback when Dispose was never called; the cleanup is the same either way because
        /// everything released here is unmanaged.
        /// </summary>
        ~Service()
        {
            CleanupUnmanagedResources();
        }

        #region Managed Implimentation of the IDisposable interface

        /// <summary>
        /// Both branches run the same cleanup, since the class has no managed members to release
        /// separately.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanupUnmanagedResources();
            }
            else
            {
                CleanupUnmanagedResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The unmanaged state is already gone, so the finalizer would have nothing left to do.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region User Defined Cleanup Routines


        /// <summary>
        /// Each pointer is reset to zero after release, so a second call, such as Dispose followed
        /// by a finalizer, skips it instead of freeing it again.
        /// </summary>
        private void CleanupUnmanagedResources()
        {

            if (_unmanagedName != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_unmanagedName);
                _unmanagedName = IntPtr.Zero;
            }

            if (_unmanagedType != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_unmanagedType);
                _unmanagedType = IntPtr.Zero;
            }

            if (_unmanagedDomain != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_unmanagedDomain);
                _unmanagedDomain = IntPtr.Zero;
            }

            // _sdRef and _rdRef point to blocks holding the native references; only the blocks are
            // freed here, while the DNS-SD references themselves are released by
            // BonjourServer.StopPublishing.
            if (_sdRef != IntPtr.Zero)
            {
                NativeMethods.free((void*)_sdRef);
                _sdRef = IntPtr.Zero;
            }

            if (_rdRef != IntPtr.Zero)
            {
                NativeMethods.free((void*)_rdRef);
                _rdRef = IntPtr.Zero;
            }
        }
        #endregion

        #region Service API


        public String Name()
        {
            return (_serviceName);
        }

        public String ServiceType()
        {
            return (_serviceType);
        }

        public String ReplyDomain()
        {
            return (_replyDomain);
        }

        /// <summary>
        /// Returns the address of the block that holds the service reference; callers dereference
        /// it, as BonjourServer does.
        /// </summary>
        public IntPtr ServiceRef()
        {
            return (_sdRef);
        }

        public IntPtr RecordRef()
        {
            return (_rdRef);
        }

        /// <summary>
        /// Allocates the ANSI copy on first call and returns the same pointer afterwards; it stays
        /// valid until cleanup, after which a new call allocates a fresh copy.
        /// </summary>
        public IntPtr UnmanagedName()
        {
            if (_unmanagedName == IntPtr.Zero)
            {
                _unmanagedName = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(_serviceName);
            }
            return (_unmanagedName);
        }

        public IntPtr UnmanagedServiceType()
        {
            if (_unmanagedType == IntPtr.Zero)
            {
                _unmanagedType = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(_serviceType);
            }
            return (_unmanagedType);
        }


        public IntPtr UnmanagedReplyDomain()
        {
            if (_unmanagedDomain == IntPtr.Zero)
            {
                _unmanagedDomain = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(_replyDomain);
            }
            return (_unmanagedDomain);
        }

        #endregion
        #region private members
        private IntPtr _sdRef;
        private IntPtr _rdRef;
        private String _serviceName;
        private String _serviceType;
        private String _replyDomain;
        private IntPtr _unmanagedName;
        private IntPtr _unmanagedType;
        private IntPtr _unmanagedDomain;
        #endregion
    }
}

namespace BelveDex
{

    public partial class Bonjour : IDisposable
    {
        /// <summary>
        /// One list shared by every instance in the process.
        /// </summary>
        public static readonly List<Bonjour> sBonjours = new List<Bonjour>(new List<Bonjour>());

        /// <summary>
        /// The type string is copied into unmanaged ANSI memory owned by this instance until
        /// cleanup; BonjourServer reads it back from there when it creates Service objects.
        /// </summary>
        public Bonjour(String serviceType)
        {
            _serviceType = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(serviceType);
            return;
        }

        public IntPtr ServiceType()
        {
            return (_serviceType);
        }


        ~Bonjour()
        {
            CleanupUnmanagedResources();
        }

        #region Managed Implimentation of the IDisposable interface

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanupUnmanagedResources();
            }
            else
            {
                CleanupUnmanagedResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region User Defined Cleanup Routines


        /// <summary>
        /// Zeroing the pointer turns a repeated call into a no-op.
        /// </summary>
        private void CleanupUnmanagedResources()
        {
            if (_serviceType != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(_serviceType);
            _serviceType = IntPtr.Zero;
        }
        #endregion

        #region protected members
        protected IntPtr _serviceType;
        private IntPtr _eventThread; 
        #endregion
    }
}

namespace BelveDex
{
    /// <summary>
    /// Publisher side: owns the encoded TXT record in unmanaged memory and the list of services
    /// registered with it, and reports outcomes through its two events.
    /// </summary>
    public unsafe class BonjourServer : Bonjour
    {
        public delegate void ServicePublishFailedHandler(String serviceType);

        public delegate void ServicePublishedHandler(Service service);

        /// <summary>
        /// If encoding or copying throws, the finally block frees the base class's type string
        /// before the exception leaves, because no caller will hold an object to dispose.
        /// </summary>
        public BonjourServer(string serviceType, Dictionary<string, Object> txtRecordDictionary)
            : base(serviceType)
        {
            byte[] txtRecord = null;
            bool success = false;

            try
            {
                txtRecord = _GenerateTxtRecordBytes(txtRecordDictionary);
                _txtRecordLength = txtRecord.Length;
                // calloc(length, 1) gives a zero-filled byte buffer of exactly the encoded length,
                // which the native calls read together with _txtRecordLength.
                _txtRecord = (Byte*)NativeMethods.calloc((UIntPtr)(uint)_txtRecordLength, (UIntPtr)1u);
                System.Runtime.InteropServices.Marshal.Copy(txtRecord, 0, (IntPtr)_txtRecord, _txtRecordLength);
                success = true;
            }
            finally
            {
                if (success == false)
                {
                    base.Dispose(true);
                }
            }
            return;

        }

        /// <summary>
        /// Runs before the base finalizer, so the TXT buffer is freed here and the type string
        /// afterwards by ~Bonjour.
        /// </summary>
        ~BonjourServer()
        {
            CleanupUnmanagedResources();
        }

        #region Managed Implimentation of the IDisposable interface

        /// <summary>
        /// Derived cleanup runs first and base cleanup sits in finally, so the base type string is
        /// released even if freeing the TXT buffer throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CleanupUnmanagedResources();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                try
                {
                    CleanupUnmanagedResources();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
        #endregion

        #region User Defined Cleanup Routines


        private void CleanupUnmanagedResources()
        {
            if (_txtRecord != null) NativeMethods.free(_txtRecord);
            _txtRecord = null;
        }
        #endregion

        #region BonjourServer API


        /// <summary>
        /// Re-encodes the dictionary into a new buffer and pushes it to each published service.
        /// Returns true when nothing is published or every update succeeded. For example, with
        /// three services where only the second update fails, all three are attempted, the failure
        /// is logged, and the result is false; the last nonzero error code is the one kept.
        /// </summary>
        public bool UpdateTXTRecord(Dictionary<string, Object> txtRecordDictionary)
        {
            int ii;
            int sdErr;
            byte[] txtRecord = null;
            int anySdErr = 0;
            bool retval;
            Service service = null;

            // First free the old TXT record
            if (_txtRecord != null)
            {
                NativeMethods.free(_txtRecord);
                _txtRecord = null;
            }
            // The old buffer is released before encoding, so if encoding throws, _txtRecord stays
            // null and later cleanup skips the free.
            txtRecord = _GenerateTxtRecordBytes(txtRecordDictionary);
            _txtRecordLength = txtRecord.Length;
            _txtRecord = (Byte*)NativeMethods.calloc((UIntPtr)(uint)_txtRecordLength, (UIntPtr)1u);
            System.Runtime.InteropServices.Marshal.Copy(txtRecord, 0, (IntPtr)_txtRecord, _txtRecordLength);

            // tell any existing published services to refresh their TXT records
            if ((_publishedServices == null) || (_publishedServices.Count == 0))
            {
                retval = true;
            }
            else
            {
                for (ii = 0; ii < _publishedServices.Count; ii++)
                {
                    service = _publishedServices[ii];
                    // ServiceRef() points to a block holding the service reference, so it is
                    // dereferenced to pass the reference itself; the length is cast to ushort to
                    // match the native parameter.
                    sdErr = NativeMethods.DNSServiceUpdateRecord(*(IntPtr*)service.ServiceRef(),    IntPtr.Zero,        //	For simplicity, we just work with the default record created by DNSServiceRegister
                        0,
                        (ushort)_txtRecordLength, _txtRecord,
                        0);
                    if (sdErr != 0)
                    {
                        SMUtilities.SMLogging.Log("Error updating {0}th txt record: {1:X4}", new Object[] { ii, sdErr });
                        anySdErr = sdErr;
                    }
                    else
                    {
                        SMUtilities.SMLogging.Log("Updated {0}th txt record", new Object[] { ii });
                    }

                }
                retval = anySdErr == 0 ? true : false;
            }
            return (retval);
        }

        /// <summary>
        /// Always takes the first entry and removes it after use, so the loop ends once the list is
        /// empty; removal errors are only logged, and the service reference is deallocated
        /// regardless.
        /// </summary>
        public void StopPublishing()
        {
            int error;
            Service service = null;
            // now stop publishing all the services

            if ((_publishedServices == null) || (_publishedServices.Count == 0))      return;

            while (_publishedServices.Count > 0)
            {
                service = _publishedServices[0];

                // Both stored pointers are dereferenced to pass the actual service and record
                // references.
                error = NativeMethods.DNSServiceRemoveRecord(*(IntPtr*)service.ServiceRef(), *(IntPtr*)service.RecordRef(), 0);
                if (error != 0)
                {
                    SMUtilities.SMLogging.Log("BelveDex: DNSServiceRemoveRecord failed: " + error, new Object[0]);
                }

                NativeMethods.DNSServiceRefDeallocate(*(IntPtr*)service.ServiceRef());

                // Removing the entry does not dispose the Service; its name copies and reference
                // blocks are freed by its own Dispose or finalizer.
                _publishedServices.RemoveAt(0);
            }
            SMUtilities.SMLogging.Log("BelveDex: stopped published services", new Object[0]);
        }

        public event ServicePublishedHandler ServicePublished;

        /// <summary>
        /// Copies the delegate to a local first, so a handler unsubscribing between the null check
        /// and the call cannot turn the call into a null invocation.
        /// </summary>
        protected void raise_ServicePublished(Service service)
        {
            ServicePublishedHandler tmp = null;

            tmp = ServicePublished;
            if (tmp != null)
            {
                tmp(service);
            }
        }

        public event ServicePublishFailedHandler ServicePublishFailed;

        protected void raise_ServicePublishFailed(String serviceType)
        {
            ServicePublishFailedHandler tmp=null;

            tmp = ServicePublishFailed;
            if (tmp != null)
            {
                tmp(serviceType);
            }
        }


        /// <summary>
        /// Creates the list on first use. The service type is read back from the base class's ANSI
        /// string up to its terminating zero, so this must be called before disposal. The sdRef and
        /// rdRef blocks become owned by the new Service.
        /// </summary>
        public void AddPublishedService(IntPtr sdRef, IntPtr rdRef, String serviceName, String replyDomain)
        {
            if (_publishedServices == null)	_publishedServices = new List<Service>();
            _publishedServices.Add(new Service(sdRef, rdRef, serviceName, new String((sbyte *)_serviceType), replyDomain));
        }

        /// <summary>
        /// Returns the internal buffer, which UpdateTXTRecord and cleanup free or replace, so
        /// callers must not keep it across those calls.
        /// </summary>
        public byte* txtRecord()
        {
            return (_txtRecord);
        }

        public int txtRecordLength()
        {
            return (_txtRecordLength);
        }
        #endregion
        #region Protected members

        /// <summary>
        /// Encodes each entry as one length byte followed by the UTF-8 key, '=', and the value
        /// bytes. For key "txtvers" and value "1", the prefix "txtvers=" is 8 bytes and the value 1
        /// byte, so the entry is byte 9 followed by those 9 bytes. An empty dictionary yields an
        /// empty array.
        /// </summary>
        private byte[] _GenerateTxtRecordBytes(Dictionary<string, Object> txtRecordDict)
        {
            byte[] txtRecord = null;
            Object value = null;
            MemoryStream stream = null;
            byte[] txtRecordPart;
            string key = null;
            value = null;
            string txtRecordPrefix = null;
            txtRecordPart = null;
            txtRecord = null;

            // Send out the TXT record as a data structure composed of all the key/value pairs in the dictionary
            // Add the key/value pairs to the data structure
            stream = new MemoryStream();

            foreach (string key1 in txtRecordDict.Keys)
            {
                key = key1;
                value = txtRecordDict[key];
                txtRecordPrefix = key + "=";

                // The following block of code writes out the length of the nest text string, then the key and value of the nest
                // text string.  Finally at the end putting this together in the txtRecord object, the code puts the
                // text string length in position 0 of the txtRecord object followed by the record key and record value.
                txtRecordPart = System.Text.Encoding.UTF8.GetBytes(txtRecordPrefix);
                // txtRecord is reused here for the current entry's value bytes, not the whole
                // record.
                txtRecord = null;

                // A null value throws on GetType. Any array is cast to byte[], so an array of
                // another element type throws; other types are logged and skipped.
                if (value.GetType() == typeof(string))
                {
                    txtRecord = System.Text.Encoding.UTF8.GetBytes((string)value);
                }
                else if (value.GetType().IsArray)
                {
                    txtRecord = (byte[])value;
                }
                else
                {
                    SMUtilities.SMLogging.Log("value for '{0}' not supported: {1}", new Object[] { key, value });
                    continue;
                }
                // The length is cast to a byte, so an entry over 255 bytes wraps around and no
                // longer matches the bytes written after it.
                stream.WriteByte((byte)(txtRecordPart.Length + txtRecord.Length));
                stream.Write(txtRecordPart, 0, txtRecordPart.Length);
                stream.Write(txtRecord, 0, txtRecord.Length);
            }
            byte[] array = null;
            array = stream.ToArray();
            return (array);
        }
        #endregion
        #region private members
        List<Service> _publishedServices;
        private IntPtr _serviceName;
        byte* _txtRecord;
        int _txtRecordLength;
        #endregion
    }
}
