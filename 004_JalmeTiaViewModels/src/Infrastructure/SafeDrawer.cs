using JalmeTia.Devices;

namespace JalmeTia.ViewModels.Infrastructure;

/// <summary>
/// Opens the cash drawer once the money is recorded. Whatever the drawer does - a refusal, a
/// fault, a driver that throws - comes back as a result to report, never as an exception that
/// would stop the screen after the sale is already kept.
/// </summary>
public static class SafeDrawer
{
    /// <summary>Opens <paramref name="drawer"/> for <paramref name="request"/>; a throw reads as a drawer that did not open.</summary>
    public static async Task<DeviceResult> OpenAsync(ICashDrawer drawer, DrawerRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(drawer);
        try
        {
            return await drawer.OpenAsync(request, cancellationToken);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return DeviceResult.Failed("The cash drawer did not open: " + failure.Message);
        }
    }
}
