/*
 * Four modes: none, in-app, email, or both; None is zero.
 */
namespace windows_clementine.Models;

public enum SupportNotificationMode
{
    None,
    InApp,
    Email,
    Both
}
