using TKE.Api;

namespace TKEIntegration
{
    /// <summary>A packet (or heartbeat) seen by the communications manager.</summary>
    public delegate void TkeHeartBeat(object sender, TkeCommunicationsArgs args);

    public delegate void TkeLogMessage(object sender, string msg);

    /// <summary>An object of an elevator group came online or went offline.</summary>
    public delegate void TkeHandleStatusMessage(TkeStatus status);
}
