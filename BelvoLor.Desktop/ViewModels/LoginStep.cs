/*
 * Login flow steps; Restoring is value zero, so it is the default.
 */
namespace BelvoLor.Desktop.ViewModels;

public enum LoginStep
{
  Restoring,
  Email,
  Code,
  Password,
  TwoFactor,
  Deletion,
}
