/*
 * Bundles one received network buffer with the local and remote endpoints it passed between,
 * giving the struct value equality over those three fields.
 */
using System;
using System.Net;

namespace ChannelsNet.Net
{
	internal struct NetworkReceiveResult : IEquatable<NetworkReceiveResult>
	{
		public byte[] Buffer { get; }
		
		public IPEndPoint? LocalEndPoint { get; }
		
		public IPEndPoint RemoteEndPoint { get; }

		public NetworkReceiveResult( byte[] buffer, IPEndPoint? localEndPoint, IPEndPoint remoteEndPoint )
		{
			this.Buffer        = buffer;
			this.LocalEndPoint  = localEndPoint;
			this.RemoteEndPoint = remoteEndPoint;
		}

		public override int GetHashCode()
		{
			// Checking Buffer first lets a default instance hash to 0 without reading its null
			// endpoints; a missing local endpoint adds 0.
			return this.Buffer != null ?
			       this.Buffer.GetHashCode() ^ this.RemoteEndPoint.GetHashCode() ^ ( this.LocalEndPoint?.GetHashCode() ?? 0 ) : 0;
		}

		public override bool Equals( object obj )
		{
			if( obj is not NetworkReceiveResult returnEvent )
				return false;
			else
				return this.Equals( returnEvent );
		}
		
		public bool Equals( NetworkReceiveResult other )
		{
			// Buffers match only when they are the same array, not equal bytes; endpoints use
			// their own Equals.
			return Equals( this.Buffer, other.Buffer ) &&
			       Equals( this.LocalEndPoint, other.LocalEndPoint ) &&
			       Equals( this.RemoteEndPoint, other.RemoteEndPoint );
		}

		public static bool operator ==( NetworkReceiveResult left, NetworkReceiveResult right )
		{
			return left.Equals( right );
		}

		public static bool operator !=( NetworkReceiveResult left, NetworkReceiveResult right )
		{
			return !left.Equals( right );
		}
	}
}
