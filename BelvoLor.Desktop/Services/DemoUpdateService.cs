using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// The desktop demo's update service: nothing to download from a sales demo, everything drillable.
/// </summary>
public sealed class DemoUpdateService(TimeProvider time) : IUpdateService
{
    /// <summary>
    /// Reported as the available version whenever OffersUpdate is on; no download URL or notes come
    /// with it.
    /// </summary>
    public const string OfferedVersion = "9.9.0";

    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(120);

    /// <summary>Whether an update is offered.</summary>
    public bool OffersUpdate { get; set; }

    // There is nothing to install from — the demo server has no update feed — so the check is
    // allowed to run.
    public bool CanUpdate => true;

    /// <summary>
    /// The short delay lets the UI show a checking state; manual checks and automatic ones behave
    /// the same.
    /// </summary>
    public async Task<AvailableUpdate?> CheckAsync(bool throwOnError, CancellationToken cancellationToken = default)
    {
        await Task.Delay(Step, time, cancellationToken);
        return OffersUpdate ? new AvailableUpdate(OfferedVersion, null, null) : null;
    }

    /// <summary>
    /// Ten progress calls, 10 to 100, each after 120 ms, so a full download takes about 1.2 s.
    /// Cancellation stops it between steps.
    /// </summary>
    public async Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken = default)
    {
        // Marching in steps, so the panel is drillable.
        for (int percent = 10; percent <= 100; percent += 10)
        {
            await Task.Delay(Step, time, cancellationToken);
            progress(percent);
        }
    }

    /// <summary>
    /// Nothing to apply: the demo downloads nothing.
    /// </summary>
    public void ApplyAfterExit(AvailableUpdate update)
    {
    }

    /// <summary>
    /// Never restarts: the demo is what the staff member is inside.
    /// </summary>
    public bool RestartsApp => false;
}
