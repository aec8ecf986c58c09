using Microsoft.Extensions.DependencyInjection;
using CyveRel.Reputation;

namespace CyveRel.Ui;

/// <summary>
/// Thin UI facade over the signature updater, resolved from the host DI container.
/// </summary>
public sealed class SignatureUpdaterFacade
{
    /// <summary>
    /// Resolved when the facade is constructed, so App.Services must already be built and
    /// SignatureUpdater registered, or construction throws.
    /// </summary>
    private readonly SignatureUpdater _updater = App.Services.GetRequiredService<SignatureUpdater>();

    /// <summary>
    /// Passes no cancellation, so an update cannot be cancelled from here.
    /// </summary>
    public Task<int> UpdateAsync() => _updater.UpdateAsync(CancellationToken.None);
}
