/*
 * Recovers a license asynchronously from a key, instance id and installation id, with
 * cancellation.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Atlas.Windows.Licensing
{
    public interface IKeyRecoveryProvider
    {
        Task<ProviderResult> RecoverAsync(string key, string instanceId, string installationId, CancellationToken token);
    }
}
