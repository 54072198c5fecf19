namespace QuaroTro.Bridge.Edge.Core.Storage;

using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

public static class MachineWideFileAcl
{
	/// <summary>
	/// Grants <see cref="FileSystemRights.Modify"/> to Builtin/Users on the directory and all inheriting children.
	/// Used for shared paths under ProgramData when the desktop must run as administrator: without this, a user who
	/// configures the executable via UAC still runs elevated, but a later standard-user or Scheduled Task session
	/// would fail to read or update the same files — other local accounts were otherwise unable to write here.
	/// Best-effort only: log and return false on failure (limited tokens, domain policy, or admin-only directory ACLs).
	/// </summary>
	public static bool TryGrantUsersModifyToDirectory(string directoryPath, ILogger? logger = null)
	{
		if (string.IsNullOrWhiteSpace(directoryPath))
		{
			return false;
		}

		try
		{
			var info = new DirectoryInfo(directoryPath);
			if (!info.Exists)
			{
				return false;
			}

			// Only the access section is read and written back, so owner and audit settings stay
			// as they are.
			var security = info.GetAccessControl(AccessControlSections.Access);
			// Skipping when an inheritable Users Modify rule is already present keeps repeated
			// calls from stacking duplicate rules.
			if (HasUsersModify(security, requireInheritable: true))
			{
				return true;
			}

			// Container and object inheritance carry the grant to subfolders and files created
			// later; files that already exist need the file overload.
			security.AddAccessRule(new FileSystemAccessRule(
				UsersSid,
				ModifyRights,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None,
				AccessControlType.Allow));
			info.SetAccessControl(security);
			return true;
		}
		catch (Exception ex)
		{
			// Only the last path segment goes into the log, not the full path.
			logger?.LogWarning(
				ex,
				"Could not grant Users Modify on shared directory {Directory} — other Windows accounts may be unable to write files there",
				Path.GetFileName(directoryPath.TrimEnd(Path.DirectorySeparatorChar)));
			return false;
		}
	}

	/// <summary>
	/// Grants <see cref="FileSystemRights.Modify"/> to Builtin/Users on an existing file.
	/// Used for files that existed before the directory grant with inheritance was applied.
	/// </summary>
	public static bool TryGrantUsersModifyToFile(string filePath, ILogger? logger = null)
	{
		if (string.IsNullOrWhiteSpace(filePath))
		{
			return false;
		}

		try
		{
			var info = new FileInfo(filePath);
			if (!info.Exists)
			{
				return false;
			}

			// FileSecurity.AddAccessRule for a file does not accept ContainerInherit/ObjectInherit
			// and throws ArgumentException ("No inheritance flags may be set for a file system access rule").
			var security = info.GetAccessControl(AccessControlSections.Access);
			if (HasUsersModify(security, requireInheritable: false))
			{
				return true;
			}

			// A file rule takes no inheritance flags, which is why this overload passes none.
			security.AddAccessRule(new FileSystemAccessRule(UsersSid, ModifyRights, AccessControlType.Allow));
			info.SetAccessControl(security);
			return true;
		}
		catch (Exception ex)
		{
			logger?.LogWarning(
				ex,
				"Could not grant Users Modify on shared file {File} — other Windows accounts may be unable to rewrite it",
				Path.GetFileName(filePath));
			return false;
		}
	}

	/// <summary>
	/// This is Modify spelled out: read, write, execute and delete, without the right to change
	/// permissions or take ownership.
	/// </summary>
	private const FileSystemRights ModifyRights =
		FileSystemRights.ListDirectory
		| FileSystemRights.CreateFiles
		| FileSystemRights.AppendData
		| FileSystemRights.ReadExtendedAttributes
		| FileSystemRights.WriteExtendedAttributes
		| FileSystemRights.ExecuteFile
		| FileSystemRights.ReadAttributes
		| FileSystemRights.WriteAttributes
		| FileSystemRights.Delete
		| FileSystemRights.ReadPermissions
		| FileSystemRights.Synchronize;

	/// <summary>
	/// Well-known "BUILTIN\Users" — every authenticated local account belongs to this group, so granting
	/// Modify here covers elevated, standard, and Scheduled Task sessions without widening access to the
	/// whole machine.
	/// </summary>
	private static SecurityIdentifier UsersSid =>
		new(WellKnownSidType.BuiltinUsersSid, null);

	private static bool HasUsersModify(FileSystemSecurity security, bool requireInheritable)
	{
		var usersSid = UsersSid;
		foreach (FileSystemAccessRule rule in security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
		{
			if (rule.AccessControlType != AccessControlType.Allow || !usersSid.Equals(rule.IdentityReference))
			{
				continue;
			}

			// A rule counts only if it holds every Modify bit; a read-only or partial Users grant
			// still gets the new rule.
			if ((rule.FileSystemRights & FileSystemRights.Modify) != FileSystemRights.Modify)
			{
				continue;
			}

			// For directories the rule must inherit to both subfolders and files; an inherited
			// rule that does counts as already granted.
			if (!requireInheritable
				|| (rule.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)) == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
			{
				return true;
			}
		}

		return false;
	}
}
