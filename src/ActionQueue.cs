/*
 * Records once, at type initialization, whether restricted member-access reflection permission is
 * granted; Invoke simply runs the delegate.
 */
using System;
using System.Security.Permissions;

internal static class ActionQueue {
  public static readonly bool IsRestrictedAccessAllowed;
  static ActionQueue() {
    var permission = new ReflectionPermission(ReflectionPermissionFlag.RestrictedMemberAccess);
    try {
      // A denied demand throws SecurityException, leaving the flag false.
      permission.Demand();
      IsRestrictedAccessAllowed = true;
    } catch (System.Security.SecurityException) {
      IsRestrictedAccessAllowed = false;
    }
  }

  internal static void Invoke(Action action) {
    action();
  }
}
