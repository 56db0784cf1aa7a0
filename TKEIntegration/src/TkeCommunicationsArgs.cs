/*
 * Event arguments for one packet exchange: the remote endpoint, the parsed inbound packet, the raw
 * bytes and the direction. A new instance starts out marked inbound.
 */
using System;
using System.Net;
using TKE.Api;
using TKE.Api.Inbound;

namespace TKEIntegration
{
    public class TkeCommunicationsArgs: EventArgs
    {
        #region Constructors

        public TkeCommunicationsArgs()
        {
            Direction = TkeCommDir.Inbound;
        }

        #endregion

        #region Properties

        public IPEndPoint RemoteHost { get; set; }
        public TkeInboundPacket packet { get; set; }
        public Byte[] Buffer { get; set; }
        public TkeCommDir Direction { get; set; }

        #endregion
    }

}
