using System;
using System.Net;

namespace DeviceNet.Channels.Net
{
    /// <summary>
    /// Immutable pair of endpoints; both are required.
    /// </summary>
    internal class NetworkConnectionInfo
    {
        public IPEndPoint LocalEndPoint { get; }
        public IPEndPoint RemoteEndPoint { get; }

        public NetworkConnectionInfo(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint)
        {
            if (localEndPoint == null)
                throw new ArgumentNullException("localEndPoint");
            if (remoteEndPoint == null)
                throw new ArgumentNullException("remoteEndPoint");

            LocalEndPoint = localEndPoint;
            RemoteEndPoint = remoteEndPoint;
        }

        // if our connection info has a 0 for local port, then we don't compare local port
        // otherwise we would default to special value and not match when someone gets connection info - after socket connected locally - with a non zero filled out
        // in this scenario, the only difference is that the original port is 0, local socket port is 8888
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var p = obj as NetworkConnectionInfo;
            if (p == null)
                return false;

            bool remoteEqual = RemoteEndPoint.Equals(p.RemoteEndPoint);

            if (LocalEndPoint.Port == 0 || p.LocalEndPoint.Port == 0)
            {
                return LocalEndPoint.Address.Equals(p.LocalEndPoint.Address) && remoteEqual;
            }
            else
            {
                return LocalEndPoint.Equals(p.LocalEndPoint) && remoteEqual;
            }
        }

        public bool Equals(NetworkConnectionInfo p)
        {
            if (p == null)
                return false;

            bool remoteEqual = RemoteEndPoint.Equals(p.RemoteEndPoint);

            if (LocalEndPoint.Port == 0 || p.LocalEndPoint.Port == 0)
            {
                return LocalEndPoint.Address.Equals(p.LocalEndPoint.Address) && remoteEqual;
            }
            else
            {
                return LocalEndPoint.Equals(p.LocalEndPoint) && remoteEqual;
            }


        }

        public override int GetHashCode()
        {
            return LocalEndPoint.Address.GetHashCode() ^ RemoteEndPoint.GetHashCode();
        }

        /// <summary>
        /// ReferenceEquals covers the case where both are null. The casts to object keep the null
        /// checks from calling this operator again.
        /// </summary>
        public static bool operator ==(NetworkConnectionInfo a, NetworkConnectionInfo b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (((object)a == null) || ((object)b == null))
                return false;

            bool remoteEqual = a.RemoteEndPoint.Equals(b.RemoteEndPoint);

            if (a.LocalEndPoint.Port == 0 || b.LocalEndPoint.Port == 0)
            {
                return a.LocalEndPoint.Address.Equals(b.LocalEndPoint.Address) && remoteEqual;
            }
            else
            {
                return a.LocalEndPoint.Equals(b.LocalEndPoint) && remoteEqual;
            }
        }

        public static bool operator !=(NetworkConnectionInfo a, NetworkConnectionInfo b)
        {
            return !(a == b);
        }
    }
}
