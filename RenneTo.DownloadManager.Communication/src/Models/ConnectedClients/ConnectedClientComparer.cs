/*
 * Treats two clients as the same when their IpPort texts match regardless of case, and hashes them
 * the same way.
 */
using System;
using System.Collections.Generic;

namespace RenneTo.DownloadManager.Communication.Models.ConnectedClients
{
    public sealed class ConnectedClientComparer : IEqualityComparer<IConnectedClient>
    {
        /// <summary>
        /// Comparison and hash both ignore case.
        /// </summary>
        public bool Equals(IConnectedClient x, IConnectedClient y) => string.Equals(x.IpPort, y.IpPort, StringComparison.InvariantCultureIgnoreCase);

        public int GetHashCode(IConnectedClient obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // Hashing with the same comparer that Equals uses keeps "a:1" and "A:1" in the same
            // bucket, as equality requires.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.IpPort);
        }
    }

}
