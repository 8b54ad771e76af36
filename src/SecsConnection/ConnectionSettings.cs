/*
 * Stores connection parameters such as timeout, socket role, addresses, label, retry limit, thread
 * count and link test interval, each behind a getter and setter pair with no validation.
 * IsListener and IsActive derive the role from the stored SocketRole, and Clone gives an
 * independent copy.
 */
using System;
using System.IO.Ports;
using Serilog;

namespace SecsConnection
{
    class ConnectionSettings : ICloneable
    {
        int timeout;
        SocketRole connectionMode;
        string remoteAddress;
        string remoteHost;
        string localAddress;
        string label;
        int maxRetries;
        int threadCount;
        long linkTestInterval;

        /// <summary>
        /// MemberwiseClone copies every field, and all fields are value types or strings, so
        /// setters called on the copy leave the original unchanged.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone() as ConnectionSettings;
        }
        public int GetTimeout()
        {
            return timeout;
        }
        public void SetTimeout(int s)
        {
            timeout = s;
        }
        public SocketRole GetConnectionMode()
        {
            return connectionMode;
        }
        public void SetConnectionMode(SocketRole s)
        {
            connectionMode = s;
        }
        public string GetRemoteAddress()
        {
            return remoteAddress;
        }
        public void SetRemoteAddress(string s)
        {
            remoteAddress = s;
        }
        public string GetRemoteHost()
        {
            return remoteHost;
        }
        public void SetRemoteHost(string s)
        {
            remoteHost = s;
        }
        public string GetLocalAddress()
        {
            return localAddress;
        }
        public void SetLocalAddress(string s)
        {
            localAddress = s;
        }
        /// <summary>
        /// IsListener and IsActive each compare against a single value, so a mode equal to neither
        /// PASSIVE nor ACTIVE makes both return false.
        /// </summary>
        public bool IsListener()
        {
            return (GetConnectionMode() == SocketRole.PASSIVE);
        }
        public bool IsActive()
        {
            return (GetConnectionMode() == SocketRole.ACTIVE);
        }
        public string GetLabel()
        {
            return label;
        }
        public void SetLabel(string s)
        {
            label = s;
        }
        public int GetMaxRetries()
        {
            return maxRetries;
        }
        public void SetMaxRetries(int s)
        {
            maxRetries = s;
        }
        public int GetThreadCount()
        {
            return threadCount;
        }
        public void SetThreadCount(int s)
        {
            threadCount = s;
        }
        public long GetLinkTestInterval()
        {
            return linkTestInterval;
        }
        public void SetLinkTestInterval(long s)
        {
            linkTestInterval = s;
        }

        /// <summary>
        /// The constructor does not set some fields, so they keep their defaults: maxRetries is 0,
        /// label is null and connectionMode is SocketRole's zero value.
        /// </summary>
        public ConnectionSettings()
        {
            timeout = 5000;
            remoteAddress = "";
            remoteHost = "";
            localAddress = "127.0.0.1";
            threadCount = 1;
            linkTestInterval = 60L;
        }
    }
}
