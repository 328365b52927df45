/*
 * A message's delivery states; Sending is value zero, so it is the default.
 */
namespace BelvoLor.Desktop.ViewModels;

public enum MessageDeliveryState
{
  Sending,
  Sent,
  Failed,
}
