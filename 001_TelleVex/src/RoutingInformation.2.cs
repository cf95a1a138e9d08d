/*
 * Tracks how one node can be reached, as a set of ConnectionType flags plus the node objects
 * behind the remote, bridge and static routes. Routes are added by SetDirectRoute and
 * SetParentNode and combined by MargeRoutingInformation. CheckExpiredRoute removes a direct route
 * past its expiry and any route whose parent node is no longer reachable. GetPreferredRoute picks
 * one route from the flags, the force flags and the class-wide PreferRemoteRoute setting, and
 * ToString turns that choice into a resource string.
 */
namespace TelleVex
{
    using System;

    public class RoutingInformation
    {
        /// <summary>
        /// A bit set: routes and markers combine with | and are tested with &amp;, so several can
        /// hold at once.
        /// </summary>
        protected ConnectionType Connection;

        public RoutingInformation()
        {
            Connection = ConnectionType.None;
        }

        public bool IsRemoteNode
        {
            get {return  ((this.Connection & ConnectionType.Remote) != 0);}
        }

        public bool IsDirectNode
        {
            get { return ((this.Connection & ConnectionType.Direct) != 0); }
        }

        public bool IsStaticNode
        {
            get{ return ((this.Connection & ConnectionType.Static) != 0); }
        }

        public bool IsStaticEntry
        {
            get { return ((this.Connection & ConnectionType.StaticEntry) != 0); }
        }

        public bool IsBridgedNode
        {
            get { return ((this.Connection & ConnectionType.Bridge) != 0); }
        }

        public bool IsForceRemote
        {
            get { return ((this.Connection & ConnectionType.ForceRemote) != 0); }
        }

        public bool IsForceDirect
        {
            get { return ((this.Connection & ConnectionType.ForceDirect) != 0); }
        }

        public bool IsIpAddressOutOfRange
        {
            get
            {
                return ((this.Connection & ConnectionType.IpAddressOutOfRange) != 0);
            }
        }

        /// <summary>
        /// StaticEntry is not counted here, so a node marked only by SetStaticEntry shows as
        /// offline.
        /// </summary>
        public bool IsOnline
        {
            get{ return this.IsRemoteNode || this.IsDirectNode || this.IsStaticNode; }
        }

        public bool IsOnlineAccessable
        {
            get { return (this.IsOnlineDirectAccessable || this.IsRemoteNode); }
        }

        /// <summary>
        /// A direct route counts only when the address is in range and the node is not bridged; a
        /// static route always counts.
        /// </summary>
        public bool IsOnlineDirectAccessable
        {
            get { return ( (this.IsDirectNode && ! this.IsIpAddressOutOfRange && !IsBridgedNode) || this.IsStaticNode); }
        }

        // MARGE 
        public void MargeRoutingInformation(RoutingInformation targetRi)
        {
            // Flags are OR-ed together, so a merge never removes a route. The later expiry is
            // taken only when the other side is direct: merging one that expires in 60 s into one
            // that expires in 10 s keeps 60 s.
            this.Connection |= targetRi.Connection;
            if(targetRi.IsDirectNode && this.DirectAccessExpireTime < targetRi.DirectAccessExpireTime)
            {
                this.DirectAccessExpireTime = targetRi.DirectAccessExpireTime;
            }
            this.MargeRemoteRoutingInformation(targetRi);
        }

        /// <summary>
        /// Takes parent references by route kind through SetParentNode, which sets each route's
        /// flag once more.
        /// </summary>
        public void MargeRemoteRoutingInformation(RoutingInformation targetRi)
        {
            // A remote bit set by SetForceRemoteFlag has no parent to take.
            if(targetRi.IsRemoteNode && targetRi.ParentNode != null)
            {
                this.SetParentNode(targetRi.ParentNode);
            }
            if(targetRi.IsStaticNode)
            {
                this.SetParentNode(targetRi.StaticEntry);
            }
            if(targetRi.IsBridgedNode)
            {
                this.SetParentNode(targetRi.BridgeNode);
            }
        }

        #region SET
        /// <summary>
        /// The expiry is absolute local time: 30 gives now plus 30 s, after which CheckExpiredRoute
        /// clears Direct. Calling again pushes the expiry out.
        /// </summary>
        public void SetDirectRoute(int expireSeconds)
        {
            this.Connection |= ConnectionType.Direct;
            this.DirectAccessExpireTime = DateTime.Now.AddSeconds(expireSeconds);
        }

        /// <summary>
        /// The parent's type picks the route: a static entry gives Static, a TX node Remote, a BR
        /// node Bridge. Any other type, such as RX, changes nothing.
        /// </summary>
        public void SetParentNode(NodeInfo parentNode)
        {
            if(parentNode.Type == NodeType.StaticEntry)
            {
                this.Connection |= ConnectionType.Static;
                this.StaticEntry = parentNode;
                return;
            }
            else if(parentNode.Type == NodeType.TX)
            {
                this.Connection |= ConnectionType.Remote;
                this.ParentNode = parentNode;
                return;
            }
            else if (parentNode.Type == NodeType.BR)
            {
                this.Connection |= ConnectionType.Bridge;
                this.BridgeNode = parentNode;
                return;
            }
        }

        public void SetIpAddressOutOfRangeFlag()
        {
            this.Connection |= ConnectionType.IpAddressOutOfRange;
        }

        public void ClearIpAddressOutOfRangeFlag()
        {
            this.Connection &= ~ConnectionType.IpAddressOutOfRange;
        }

        /// <summary>
        /// Replaces every flag, route and force flags alike, marking this node as a static entry
        /// itself. Node references are left as they were.
        /// </summary>
        public void SetStaticEntry()
        {
            this.Connection = ConnectionType.StaticEntry;
        }

        /// <summary>
        /// Clears every flag, the force flags included, but keeps the node references and the
        /// expiry time.
        /// </summary>
        public void DropRoute()
        {
            this.Connection = ConnectionType.None;
        }

        #endregion

        #region STR
        public override string ToString()
        {
            if (! this.IsOnline)
            {
                return Properties.Resources.Route_Offline;
            }
            // The text follows the chosen route. When both direct and remote flags are set, the
            // other route is added after a slash.
            switch (this.GetPreferredRoute())
            {
                case ConnectionRoute.DirectIP:
                    if (this.IsForceDirect)
                    {
                        return Properties.Resources.Route_Force + Properties.Resources.Route_Direct;
                    }
                    if (this.IsRemoteNode)
                    {
                        return Properties.Resources.Route_Direct + "/" + Properties.Resources.Route_Remote;
                    }
                    return Properties.Resources.Route_Direct;
                case ConnectionRoute.Remote:
                    // A remote route set by SetForceRemoteFlag has no parent, so it shows as not
                    // available.
                    if (this.ParentNode == null)
                    {
                        return Properties.Resources.Route_Na;
                    }
                    if (this.IsBridgedNode)
                    {
                        return Properties.Resources.Route_RemoteBR;
                    }
                    if (this.IsForceRemote)
                    {
                        return Properties.Resources.Route_Force + Properties.Resources.Route_Remote;
                    }
                    if (this.IsDirectNode)
                    {
                        return Properties.Resources.Route_Remote + "/" + Properties.Resources.Route_Direct;
                    }
                    return Properties.Resources.Route_Remote;

                case ConnectionRoute.DirectHost:
                    return string.Format(Properties.Resources.Route_Static, "@Direct");

                case ConnectionRoute.StaticRoute:
                    if (this.StaticEntry != null)
                    {
                        return
                            string.Format(Properties.Resources.Route_Static,
                            this.StaticEntry.GetPreferedRouteHostname());
                    }else
                    {
                        return string.Format(Properties.Resources.Route_Static, "@N/A");
                    }
                case ConnectionRoute.RecvOnly:
                    return Properties.Resources.Route_RecvOnly;

                case ConnectionRoute.IpAddressOutOfRange:
                    return Properties.Resources.Route_IpAddressOutOfRange;

                default:
                    return Properties.Resources.Route_None;
            }
        }

        /// <summary>
        /// Flags first, as at least two hex digits, then the text: flags of 10 give "0A," followed
        /// by the route text.
        /// </summary>
        public string DebugToString()
        {
            return string.Format("{1:X2},{0}", ToString(), (int)Connection);
        }
        #endregion

        /// <summary>
        /// Each check reads the parent's flags as they stand at that moment. Whether a parent's own
        /// expired direct route still counts therefore depends on whether the parent was checked
        /// earlier in the same pass. A remote or bridge route needs its node to be
        /// online-accessible; a static route needs its entry still marked StaticEntry.
        /// </summary>
        public void CheckExpiredRoute()
        {
            DateTime now = DateTime.Now;

            if (this.IsDirectNode && this.DirectAccessExpireTime < now)
            {
                this.Connection &= ~ConnectionType.Direct;
            }

            if (this.IsRemoteNode)
            {
                if(this.ParentNode == null || !this.ParentNode.Routing.IsOnlineAccessable)
                {
                    this.ClearRemoteRoute();
                    
                }
            }

            if(this.IsStaticNode)
            {
                if (this.StaticEntry == null || !this.StaticEntry.Routing.IsStaticEntry)
                {
                    this.ClearStaticRoute();

                }
            }

            if (this.IsBridgedNode)
            {
                if (this.BridgeNode == null || !this.BridgeNode.Routing.IsOnlineAccessable)
                {
                    this.ClearBridgeRoute();
                }
            }
        }

        /// <summary>
        /// Priority: being a static entry, then ForceDirect, then ForceRemote or ForceAgent, then
        /// the global preference, and last a static route.
        /// </summary>
        public ConnectionRoute GetPreferredRoute()
        {
            if (IsStaticEntry)
            {
                return ConnectionRoute.DirectHost;
            }

            if (this.IsForceDirect)
            {
                return ConnectionRoute.DirectIP;
            }

            if ((this.Connection & (ConnectionType.ForceRemote | ConnectionType.ForceAgent)) != 0)
            {
                return ConnectionRoute.Remote;
            }

            // With remote preferred, Remote wins whenever it is set. Otherwise a direct route
            // becomes RecvOnly if the node is bridged, or IpAddressOutOfRange if its address is
            // out of range.
            if(PreferRemoteRoute)
            {
                if (this.IsRemoteNode)
                {
                    return ConnectionRoute.Remote;
                }
                if (this.IsDirectNode)
                {
                    if (this.IsBridgedNode)
                    {
                        return ConnectionRoute.RecvOnly;
                    }
                    if (this.IsIpAddressOutOfRange)
                    {
                        return ConnectionRoute.IpAddressOutOfRange;
                    }
                    return ConnectionRoute.DirectIP;
                }
            }else
            {
                // With direct preferred, a usable direct route wins, and a bridged or out-of-range
                // one yields to Remote if that is set. Direct|Bridge gives RecvOnly,
                // Direct|Bridge|Remote gives Remote, and Direct|IpAddressOutOfRange gives
                // IpAddressOutOfRange.
                if (this.IsDirectNode)
                {
                    if (this.IsBridgedNode || this.IsIpAddressOutOfRange)
                    {
                        if (this.IsRemoteNode)
                        {
                            return ConnectionRoute.Remote;
                        }
                        else if (this.IsBridgedNode)
                        {
                            return ConnectionRoute.RecvOnly;
                        }
                        else
                        {
                            return ConnectionRoute.IpAddressOutOfRange;
                        }
                    }
                    return ConnectionRoute.DirectIP;
                }
                if (this.IsRemoteNode)
                {
                    return ConnectionRoute.Remote;
                }
            }

            if (this.IsStaticNode)
            {
                return ConnectionRoute.StaticRoute;
            }

            return ConnectionRoute.None;
        }

        #region Forced Route Operations
        /// <summary>
        /// The force flags exclude one another. ForceDirect also sets Direct but leaves the expiry
        /// time as it was, so CheckExpiredRoute can still clear Direct while ForceDirect stays set.
        /// </summary>
        public void SetForceDirectFlag()
        {
            this.Connection = (this.Connection | ConnectionType.ForceDirect | ConnectionType.Direct) & ~(ConnectionType.ForceAgent | ConnectionType.ForceRemote);
        }

        public void SetForceRemoteFlag()
        {
            // ForceRemote also sets Remote, with no parent, so the next CheckExpiredRoute clears
            // that Remote bit.
            this.Connection = (this.Connection | ConnectionType.ForceRemote | ConnectionType.Remote) & ~(ConnectionType.ForceAgent | ConnectionType.ForceDirect);
        }

        public void SetForceAgentFlag()
        {
            // ForceAgent sets no route flag, yet GetPreferredRoute still answers Remote for it.
            this.Connection = (this.Connection | ConnectionType.ForceAgent) & ~(ConnectionType.ForceDirect | ConnectionType.ForceRemote);
        }

        /// <summary>
        /// Route bits that were set together with a force flag stay set.
        /// </summary>
        public void UnsetForceFlags()
        {
            this.Connection &= ~(ConnectionType.ForceAgent | ConnectionType.ForceDirect | ConnectionType.ForceRemote);
        }
        #endregion

        #region CLEAR
        public void ClearRemoteRoute()
        {
            this.Connection &= ~ConnectionType.Remote;
            this.ParentNode = null;
        }

        public void ClearStaticRoute()
        {
            this.Connection &= ~ConnectionType.Static;
            this.StaticEntry = null;
        }

        public void ClearBridgeRoute()
        {
            this.Connection &= ~ConnectionType.Bridge;
            this.BridgeNode = null;
        }

        /// <summary>
        /// Other node types, such as RX, clear nothing.
        /// </summary>
        public void ClearRoute(NodeType type)
        {
            switch(type)
            {
                case NodeType.TX:
                    this.ClearRemoteRoute();
                    break;
                case NodeType.BR:
                    this.ClearBridgeRoute();
                    break;
                case NodeType.StaticEntry:
                    this.ClearStaticRoute();
                    break;
            }
        }
        #endregion

        // Routing Global select

        static protected bool PreferRemoteRoute;
        /// <summary>
        /// PreferRemoteRoute is static: one setting shared by every instance, false until
        /// SetRemoteRoutePrefer is called.
        /// </summary>
        public static bool IsPreferRemoteRoute { get { return PreferRemoteRoute; } }
        public static void SetRemoteRoutePrefer()
        {
            PreferRemoteRoute = true;
        }
        public static void SetDirectRoutePrefer()
        {
            PreferRemoteRoute = false;
        }


        /// <summary>
        /// Each reference is set together with its flag by SetParentNode and nulled together with
        /// it by the matching Clear method.
        /// </summary>
        public NodeInfo StaticEntry;
        public NodeInfo ParentNode;
        public NodeInfo BridgeNode;
        /// <summary>
        /// DateTime.MinValue until SetDirectRoute or a merge sets it.
        /// </summary>
        public DateTime DirectAccessExpireTime;

    }
}
