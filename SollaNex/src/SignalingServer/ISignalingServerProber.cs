/*
 * Declares an async probe that takes a live config, a password and a cancellation token and
 * returns a ProbeResult.
 */
using System.Threading;
using System.Threading.Tasks;
using BwSDKHelper.Config;

namespace SollaNex.SignalingServer
{
    internal interface ISignalingServerProber
    {
        Task<ProbeResult> ProbeAsync(BwLiveConfig config, string password, CancellationToken cancellationToken);
    }
}
