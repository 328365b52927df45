/*
 * Holds the four shared services received at construction and gives the same instances to every
 * LoginViewModel it builds, so only the notice differs between one view model and the next.
 */
using BelvoLor.Client.Auth;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels;

// Centralises LoginViewModel construction (notice is passed in rather than each caller creating it inline).
public sealed class LoginViewModelFactory
{
    private readonly AuthSession _session;
    private readonly IAppSettingsStore _settings;
    private readonly IUrlLauncher _urlLauncher;
    private readonly AppConfiguration _configuration;

    public LoginViewModelFactory(AuthSession session, IAppSettingsStore settings, IUrlLauncher urlLauncher, AppConfiguration configuration)
    {
        _session = session;
        _settings = settings;
        _urlLauncher = urlLauncher;
        _configuration = configuration;
    }

    /// <summary>
    /// A null notice is passed through unchanged to the new view model.
    /// </summary>
    public LoginViewModel Create(string? notice) => new(_session, _settings, _urlLauncher, _configuration, notice);
}
