/*
 * Gumroad settings: product, scope, test mode and purchase link, plus a Validate check.
 */
using System;

namespace Atlas.Windows.Licensing.Gumroad;

public interface IGumroadConfiguration
{
    string ProductId { get; }
    string Scope { get; }
    bool IsTest { get; }
    Uri PurchaseUri { get; }
    void Validate();
}
