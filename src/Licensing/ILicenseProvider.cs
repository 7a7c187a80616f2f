/*
 * Describes a license backend by its id, product, purchase link and capabilities, plus four
 * asynchronous operations that take a cancellation token and return a ProviderResult.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Atlas.Windows.Licensing
{
    public interface ILicenseProvider
    {
        string Id { get; }
        string ProductId { get; }
        Uri PurchaseUri { get; }
        ProviderCapabilities Capabilities { get; }
        Task<ProviderResult> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken);
        Task<ProviderResult> RestoreAsync(RegistrationRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// Restore and refresh both take a RegistrationRequest, while activation and deactivation
        /// have their own request types.
        /// </summary>
        Task<ProviderResult> RefreshAsync(RegistrationRequest request, CancellationToken cancellationToken);
        Task<ProviderResult> DeactivateAsync(DeactivationRequest request, CancellationToken cancellationToken);
    }
}
