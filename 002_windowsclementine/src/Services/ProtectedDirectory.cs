/*
 * Restricts a directory's access control list so that Administrators and LocalSystem get full
 * control and Users get read-and-execute, but only when the process runs with administrator
 * rights. Harden checks elevation and then hands off to ApplyRestrictedAccess, which creates the
 * directory and cuts off inherited permissions. It then strips the existing explicit rules and
 * adds the three allow rules through AddRule. Every outcome, including failure, comes back as a
 * status message instead of an exception.
 */
using System;
using System.IO;

namespace windows_clementine.Services;

internal static class ProtectedDirectory
{
    /// <summary>
    /// Without elevation nothing is touched, not even directory creation, and the caller only gets
    /// a message explaining the skip.
    /// </summary>
    public static string Harden(string path)
    {
        if (!IsElevated())
        {
            return $"Skipped restricting permissions on {path}: not running elevated.";
        }
        return ApplyRestrictedAccess(path);
    }

    /// <summary>
    /// Security or access exceptions while reading the current Windows identity are treated as not
    /// elevated rather than propagated.
    /// </summary>
    internal static bool IsElevated()
    {
        try
        {
            using System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static string ApplyRestrictedAccess(string path)
    {
        try
        {
            // Creating first means the ACL can be applied to a directory that did not exist yet;
            // an existing one is left as is.
            Directory.CreateDirectory(path);
            var directory = new DirectoryInfo(path);
            var security = directory.GetAccessControl();

            // Turning on protection without preserving inheritance drops every rule inherited from
            // the parent, so only the rules set below remain.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            // Explicit rules are removed individually so that no earlier grant survives alongside
            // the three new rules.
            foreach (System.Security.AccessControl.FileSystemAccessRule existing in CurrentExplicitRules(security))
            {
                security.RemoveAccessRuleSpecific(existing);
            }

            AddRule(
                security,
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
                System.Security.AccessControl.FileSystemRights.FullControl);
            AddRule(
                security,
                System.Security.Principal.WellKnownSidType.LocalSystemSid,
                System.Security.AccessControl.FileSystemRights.FullControl);
            AddRule(
                security,
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid,
                System.Security.AccessControl.FileSystemRights.ReadAndExecute);

            // The steps above only edit the in-memory security descriptor; nothing reaches the
            // directory until this call.
            directory.SetAccessControl(security);
            return $"Restricted permissions applied to {path}.";
        }
        catch (Exception exception)
        {
            return $"Could not restrict permissions on {path}: {exception.Message}";
        }
    }

    /// <summary>
    /// Copies the explicit, SID-keyed rules into a typed array so each can be passed back to
    /// RemoveAccessRuleSpecific.
    /// </summary>
    static System.Security.AccessControl.FileSystemAccessRule[] CurrentExplicitRules(
        System.Security.AccessControl.DirectorySecurity security)
    {
        System.Security.AccessControl.AuthorizationRuleCollection rules =
            security.GetAccessRules(includeExplicit: true, includeInherited: false, typeof(System.Security.Principal.SecurityIdentifier));

        var collected = new System.Security.AccessControl.FileSystemAccessRule[rules.Count];
        rules.CopyTo(collected, 0);
        return collected;
    }

    /// <summary>
    /// ContainerInherit with ObjectInherit and no propagation flags makes each rule apply to the
    /// directory, its subdirectories and its files.
    /// </summary>
    static void AddRule(
        System.Security.AccessControl.DirectorySecurity security,
        System.Security.Principal.WellKnownSidType sidType,
        System.Security.AccessControl.FileSystemRights rights)
    {
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(sidType, null),
            rights,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit
                | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
    }
}
