/*
 * A mutable holder for a single StartRefused flag, which defaults to false.
 */
namespace BelvoLor.Desktop.ViewModels.Visitors;

public sealed class VisitorPermissions
{
    public bool StartRefused { get; set; }
}
