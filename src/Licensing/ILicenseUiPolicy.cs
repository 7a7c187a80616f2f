/*
 * Labels, explanation, support message and recovery link for presenting license deactivation and
 * support.
 */
using System;

namespace Atlas.Windows.Licensing
{
    public interface ILicenseUiPolicy
    {
        string DeactivationLabel { get; }
        string DeactivationConfirmationLabel { get; }
        string DeactivationExplanation { get; }
        string SupportMessage { get; }
        Uri RecoveryUri { get; }
    }
}
