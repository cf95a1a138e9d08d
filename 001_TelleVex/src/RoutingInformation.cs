/*
 * Records how one node can be reached as a set of ConnectionType bits, together with the parent,
 * bridge and static-entry nodes behind the linked routes and an expiry time for the direct route.
 * Setters OR bits in, and clearers mask them out. CheckExpiredRoute drops the direct route once
 * its time has passed, and drops each linked route whose node no longer qualifies.
 * GetPreferredRoute picks one route from the bits and the process-wide remote/direct preference,
 * and ToString turns that choice into resource text.
 */
using System;

namespace TelleVex
{
	/// <summary>
	/// ルーティング情報
	/// </summary>
	public class RoutingInformation
	{

       /// <summary>
       /// A bit set of ConnectionType values. Several routes can be set at once, and each Is*
       /// property tests one bit.
       /// </summary>
       protected ConnectionType Connection;
		public NodeInfo StaticEntry;

		/// <summary>
		/// Parent情報
		/// </summary>
		public NodeInfo ParentNode;

		/// <summary>
		/// Bridge情報
		/// </summary>
		public NodeInfo BridgeNode;

		/// <summary>
		/// 有効期限
		/// </summary>
		public  System.DateTime DirectAccessExpireTime;



		/// <summary>
		/// リモートノードを使った接続
		/// </summary>
		public bool IsRemoteNode
		{
            get
            {
                return (Connection & (ConnectionType.Remote)) != 0;
            }
		}

		public bool IsDirectNode
		{
            get
            {
                return (Connection & (ConnectionType.Direct)) != 0;
            }
		}

		public bool IsStaticNode
		{
            get
            {
                return (Connection & (ConnectionType.Static)) != 0;
            }
		}
		public bool IsStaticEntry
		{
            get
            {
                return (Connection & (ConnectionType.StaticEntry)) != 0;
            }
		}

		public bool IsBridgedNode
		{
            get
            {
                return (Connection & (ConnectionType.Bridge)) != 0;
            }
		}
		public bool IsForceRemote
		{
            get
            {
                return (Connection & (ConnectionType.ForceRemote)) != 0;
            }
		}
		public bool IsForceDirect
		{
            get
            {
                return (Connection & (ConnectionType.ForceDirect)) != 0;
            }
		}

		public bool IsIpAddressOutOfRange
		{
			get
			{
				return (Connection & (ConnectionType.IpAddressOutOfRange)) != 0;
			}
		}

		/// <summary>
		/// オンラインステータス（アクセス可能かどうかではなく、オンラインとみなされているかどうか）
		/// </summary>
		public bool IsOnline
		{
			get
			{
				// Bridge, StaticEntry, force and out-of-range bits alone do not count, so an
				// instance after SetStaticEntry reports offline here.
				return IsRemoteNode || IsDirectNode || IsStaticNode ;
			}
		}

		public bool IsOnlineAccessable
		{
			get
			{
				return IsOnlineDirectAccessable || IsRemoteNode;
			}
		}

		/// <summary>
		/// 対象デバイスの WIN32アドレスが通信可能状態であるかのどうかをチェックします
		/// </summary>
		public bool IsOnlineDirectAccessable
		{
			get
			{
				// A direct route counts only when its address is in range and it is not bridged; a
				// static route counts on its own.
				if ((IsDirectNode && !IsIpAddressOutOfRange && !IsBridgedNode) ||
					IsStaticNode)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// セットされた親ノード情報等をクリアして、ルーティング情報を破棄する
		/// </summary>
		public RoutingInformation()
		{
			// The node references start as null and DirectAccessExpireTime starts at
			// DateTime.MinValue.
			Connection = ConnectionType.None;
		}

		public void MargeRoutingInformation(RoutingInformation targetRi)
		{
			// The bits are unioned, so a route set on either side survives. The expiry moves only
			// later, and only when targetRi itself has the direct bit.
			Connection |= targetRi.Connection;
			if (targetRi.IsDirectNode && this.DirectAccessExpireTime < targetRi.DirectAccessExpireTime)
			{
				this.DirectAccessExpireTime = targetRi.DirectAccessExpireTime;
			}
			MargeRemoteRoutingInformation(targetRi);
		}

		public void MargeRemoteRoutingInformation(RoutingInformation targetRi)
		{
			// SetParentNode chooses the flag from the node's Type, not from which route bit was
			// set in targetRi. A remote bit set by SetForceRemoteFlag has no parent to take.
			if (targetRi.IsRemoteNode && targetRi.ParentNode != null)
			{
				SetParentNode(targetRi.ParentNode);
			}
			if (targetRi.IsStaticNode)
			{
				SetParentNode(targetRi.StaticEntry);
			}
			if (targetRi.IsBridgedNode)
			{
				SetParentNode(targetRi.BridgeNode);
			}
		}

        /// <summary>
        /// 時間制限付きで対象デバイスのWIN32アドレスが通信可能にセットする
        /// </summary>
        /// <param name="expireSeconds">通信可能時間(秒)</param>
        public void SetDirectRoute(int expireSeconds)
		{
			Connection |= ConnectionType.Direct;
			// Uses local time: SetDirectRoute(30) keeps the direct bit until a CheckExpiredRoute
			// call made more than 30 seconds later.
			DirectAccessExpireTime = System.DateTime.Now.AddSeconds(expireSeconds);
		}

		/// <summary>
		/// Setting the remote parent node.
		/// </summary>
		/// <param name="parentNode">node info of parent</param>
		public void SetParentNode(NodeInfo parentNode)
		{
			// parentNode must not be null. Each node type replaces the node stored for its own
			// route; a node of any other type changes nothing.
			if (parentNode.Type == NodeType.StaticEntry)
			{
				Connection |= ConnectionType.Static;
				StaticEntry = parentNode;
				return;
			}
			// parentNode のタイプがTX だった場合（リモートノードだった場合)
			if (parentNode.Type == NodeType.TX)
			{
				Connection |= ConnectionType.Remote;
				ParentNode = parentNode;
				return;
			}
			if (parentNode.Type == NodeType.BR)
			{
				Connection |= ConnectionType.Bridge;
				BridgeNode = parentNode;
				return;
			}

		}

		public void SetIpAddressOutOfRangeFlag()
		{
			Connection |= ConnectionType.IpAddressOutOfRange;
		}

		public void ClearIpAddressOutOfRangeFlag()
		{
			Connection &= ~ConnectionType.IpAddressOutOfRange;
		}

		public void SetStaticEntry()
		{
			// Assigns rather than ORs, so every other route bit and force bit is wiped.
			Connection = ConnectionType.StaticEntry;
		}

		/// <summary>
		/// ルートを破棄する
		/// </summary>
		public void DropRoute()
		{
			// Only the bits are cleared; the node references and the expiry time stay until they
			// are replaced or cleared.
			Connection = ConnectionType.None;
		}

		/// <summary>
		/// ルートを文字列で表現します。
		/// </summary>
		public override string ToString()
		{
			// This check runs before the preferred route is read, so a DirectHost or ForceAgent
			// choice shows as offline unless a Remote, Direct or Static bit is also set.
			if(!this.IsOnline)
			{
				return Properties.Resources.Route_Offline;
			}
            switch(GetPreferredRoute())
            {
				case ConnectionRoute.DirectIP:
					if(IsForceDirect)
					{
						return Properties.Resources.Route_Force + Properties.Resources.Route_Direct;
					}
					// Directで行く場合は、
					if (IsRemoteNode)
					{
						//Remoteが設定されている場合は、Remote/Directと表示する
						return Properties.Resources.Route_Direct + "/" + Properties.Resources.Route_Remote;
					}
					return Properties.Resources.Route_Direct;
                case ConnectionRoute.Remote:
						// A Remote choice can come from the ForceAgent bit, or from
						// SetForceRemoteFlag, without any parent node being set.
						if(ParentNode == null)
						{
                        return Properties.Resources.Route_Na;
						}
						if(this.IsBridgedNode)
						{
							return Properties.Resources.Route_RemoteBR;
						}
						if(this.IsForceRemote)
						{
							return Properties.Resources.Route_Force + Properties.Resources.Route_Remote;
						}
						// Remote経由で行く場合は、
						if(this.IsDirectNode)
						{
							//Directが設定されている場合は、Direct/Remoteと表示する
							return Properties.Resources.Route_Remote + "/" + Properties.Resources.Route_Direct;
						}
						//Dierectが設定されていない場合は単にRemte
						return Properties.Resources.Route_Remote;
                case ConnectionRoute.DirectHost:
						return string.Format( Properties.Resources.Route_Static , "@Direct" );

					case ConnectionRoute.StaticRoute:
						if (this.StaticEntry != null)
						{
							return string.Format(Properties.Resources.Route_Static, this.StaticEntry.GetPreferedRouteHostname());
						}
						return string.Format(Properties.Resources.Route_Static, "@N/A");
                case ConnectionRoute.RecvOnly:
					return Properties.Resources.Route_RecvOnly;

				case ConnectionRoute.IpAddressOutOfRange:
					return Properties.Resources.Route_IpAddressOutOfRange;

                case ConnectionRoute.None:
                    return Properties.Resources.Route_None;
            }
            return Properties.Resources.Route_None;
        }

		public string DebugToString()
		{
			// Puts the raw flag bits first, as hex of at least two digits, and then the route
			// text.
			return string.Format("{1:X2},{0}" , ToString() , (int)Connection  );
		}

		public void CheckExpiredRoute()
		{
			// Each route is tested on its own. Linked nodes are judged by their current flags
			// without being re-checked here, so the outcome can depend on which node is checked
			// first.
			System.DateTime now = System.DateTime.Now;
			if (IsDirectNode && DirectAccessExpireTime < now)
			{
				Connection &= (~ConnectionType.Direct);
			}

			if (IsRemoteNode)
			{
				if (ParentNode == null)
				{
					// This also removes a Remote bit set by SetForceRemoteFlag, while the
					// ForceRemote bit itself stays.
					ClearRemoteRoute();
				}
				else
				{
					if (!ParentNode.Routing.IsOnlineAccessable)
					{
						ClearRemoteRoute();
					}
				}
			}
			if(IsStaticNode)
			{
				if(StaticEntry == null)
				{
					ClearStaticRoute();
				}
				else
				{
					// The static route lasts only while the linked node is still marked as a
					// static entry.
					if (!StaticEntry.Routing.IsStaticEntry)
					{
						ClearStaticRoute();
					}
				}
			}
			
			if(IsBridgedNode)
			{
				if(BridgeNode == null)
				{
					ClearBridgeRoute();
				}
				else
				{
					if (!BridgeNode.Routing.IsOnlineAccessable)
					{
						ClearBridgeRoute();
					}
				}
			}
		}

		/// <summary>
        /// 現在優先されているルートを取得します
        /// </summary>
        public ConnectionRoute GetPreferredRoute()
        {
			// Priority order is: the static-entry mark, then forced direct, then forced remote or
			// agent, then the preference below, and last a static route.
			if (this.IsStaticEntry)
			{
				return ConnectionRoute.DirectHost;
			}
	        // Returns DirectIP even after CheckExpiredRoute has cleared the Direct bit.
	        if(IsForceDirect)
	        {
		        return ConnectionRoute.DirectIP;
	        }
            if ((this.Connection & (ConnectionType.ForceRemote | ConnectionType.ForceAgent)) != 0)
            {
                return ConnectionRoute.Remote;
            }
			// With remote preferred, Remote wins whenever its bit is set, and a bridged direct
			// route is reported as receive-only.
			if(PreferRemoteRoute)
			{
				if(IsRemoteNode)
				{
					return ConnectionRoute.Remote;
				}
				if(IsDirectNode)
				{
					if(IsBridgedNode)
					{
						return ConnectionRoute.RecvOnly;
					}
					if (IsIpAddressOutOfRange)
					{
						return ConnectionRoute.IpAddressOutOfRange;
					}
					return ConnectionRoute.DirectIP;
				}
			}
			else
			{
				// Direct wins unless it is bridged or out of range; in that case an available
				// Remote takes over. For example, Direct|Bridge|Remote gives Remote, Direct|Bridge
				// gives RecvOnly, and Direct|IpAddressOutOfRange gives IpAddressOutOfRange.
				if (IsDirectNode)
				{
					if(IsBridgedNode | IsIpAddressOutOfRange)
					{
						if(IsRemoteNode)
						{
							return ConnectionRoute.Remote;
						}
						if(IsBridgedNode)
						{
							return ConnectionRoute.RecvOnly;
						}
						if (IsIpAddressOutOfRange)
						{
							return ConnectionRoute.IpAddressOutOfRange;
						}
					}
					return ConnectionRoute.DirectIP;
				}
				if (IsRemoteNode)
				{
					return ConnectionRoute.Remote;
				}

			}
			// Reached only when neither a Direct bit nor a Remote bit applies.
			if (IsStaticNode)
			{
				return ConnectionRoute.StaticRoute;
			}
            return ConnectionRoute.None;
        }

		/// <summary>
		/// Directを強制する。directのフラグと、forceDirectフラグをセットし、ForceRemote、ForceAgentフラグを解除する。
		/// </summary>
		public void SetForceDirectFlag()
		{
			this.Connection |= ConnectionType.ForceDirect;
			// The expiry time is not renewed, so CheckExpiredRoute can clear this Direct bit while
			// the ForceDirect bit stays.
			this.Connection |= ConnectionType.Direct;
			this.Connection &= ~(ConnectionType.ForceRemote | ConnectionType.ForceAgent);
		}

		/// <summary>
		/// リモートを強制。ForceRemote | Remote をセットし、ForceAgent|ForceDirect|Direct を解除する
		/// </summary>
		public void SetForceRemoteFlag()
		{
			this.Connection |= ConnectionType.ForceRemote;
			this.Connection |= ConnectionType.Remote;
			this.Connection &= ~(ConnectionType.ForceAgent | ConnectionType.ForceDirect | ConnectionType.Direct);
		}

		public void SetForceAgentFlag()
		{
			// No Remote bit is set here, yet GetPreferredRoute returns Remote while ForceAgent is
			// on.
			this.Connection |= ConnectionType.ForceAgent;
			this.Connection &= ~(ConnectionType.ForceDirect | ConnectionType.ForceRemote);
		}
		public void UnsetForceFlags()
		{
			// Direct and Remote bits added by the force setters are left in place.
			this.Connection &= ~(ConnectionType.ForceDirect | ConnectionType.ForceRemote | ConnectionType.ForceAgent);
		}

		public void ClearRemoteRoute()
		{
			Connection &= ~ConnectionType.Remote;
			// The bit and its node reference are dropped together, as ClearStaticRoute and
			// ClearBridgeRoute do for theirs.
			this.ParentNode = null;
		}

		public void ClearStaticRoute()
		{
			Connection &= ~ConnectionType.Static;
			this.StaticEntry = null;
		}

		public void ClearBridgeRoute()
		{
			Connection &= ~ConnectionType.Bridge;
			this.BridgeNode = null;
		}

		public void ClearRoute( NodeType type )
		{
			// Chooses the route by node type, matching how SetParentNode stores it; any other type
			// changes nothing.
			switch(type)
			{
			case NodeType.StaticEntry:
				ClearStaticRoute();
				break;
			case NodeType.TX:
				ClearRemoteRoute();
				break;
			case NodeType.BR:
				ClearBridgeRoute();
				break;
			}
		}

        /// <summary>
        /// RemoteRouteが優先されている場合に true を返します
        /// </summary>
        static protected bool PreferRemoteRoute = false;
        
		/// <summary>
		/// PreferRemoteRoute is static, so SetRemoteRoutePrefer and SetDirectRoutePrefer change
		/// GetPreferredRoute and ToString for every instance at once.
		/// </summary>
		public static bool IsPreferRemoteRoute
        {
            get { return PreferRemoteRoute;}
        }

		/// <summary>
		/// このアプリケーションにのみ適用される動作です。
		/// </summary>
		public static void SetRemoteRoutePrefer()
		{
			PreferRemoteRoute = true;
		}

		/// <summary>
		/// このアプリケーションにのみ適用される動作です。
		/// </summary>
		public static void SetDirectRoutePrefer()
		{
			PreferRemoteRoute = false;
		}



	}
}
