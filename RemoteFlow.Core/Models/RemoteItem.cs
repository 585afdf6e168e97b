namespace RemoteFlow.Core.Models;

/// <summary>
/// One entry of a remote folder listing.
/// </summary>
/// <param name="Name">The entry's name within its folder.</param>
/// <param name="FullName">The entry's full remote path.</param>
/// <param name="IsDirectory">Whether the entry is a folder.</param>
/// <param name="Size">The size in bytes.</param>
/// <param name="Modified">The last write time.</param>
/// <param name="Mode">The permission bits as four octal digits, such as "0755".</param>
public record RemoteItem(string Name, string FullName, bool IsDirectory, long Size, DateTime Modified, string Mode);
