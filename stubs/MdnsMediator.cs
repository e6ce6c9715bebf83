// Stand-in for Keysight.Ccl.Api.Lxi.MdnsMediator, the instrument's mDNS/LXI responder: it keeps the
// registered service types and SCPI telnet port, and announces nothing on the network.
using System;
using System.Threading.Tasks;

namespace Keysight.Ccl.Api.Lxi
{
    [Flags]
    public enum MdnsServiceTypes
    {
        None = 0,
        SCPITelnet = 1,
    }

    public sealed class MdnsMediator : IDisposable
    {
        private static readonly object _instanceLock = new object();
        private static MdnsMediator _instance;

        private MdnsMediator()
        {
            ScpiTelnetPortNumber = 5023;
        }

        public static MdnsMediator Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                        _instance = new MdnsMediator();
                    return _instance;
                }
            }
        }

        public bool MdnsEnabled { get; set; }

        public MdnsServiceTypes ServiceTypes { get; private set; }

        public int ScpiTelnetPortNumber { get; set; }

        public Task RegisterLxiServicesAsync(MdnsServiceTypes serviceTypes)
        {
            ServiceTypes |= serviceTypes;
            return Task.CompletedTask;
        }

        public Task UnregisterLxiServicesAsync(MdnsServiceTypes serviceTypes)
        {
            ServiceTypes &= ~serviceTypes;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            lock (_instanceLock)
            {
                if (_instance == this)
                    _instance = null;
            }
        }
    }
}
