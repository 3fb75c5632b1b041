using System;
using Telvovio.General;

namespace Telvovio.Aib.Server;

public sealed class AibUser : IGObject
{
    public string UserName { get; } = string.Empty;

    public string UserDomain { get; } = string.Empty;

    public AibUser(string usrName)
    {
        do
        {
            usrName = usrName.Replace(@"\\", @"\");
        } while (usrName.IndexOf(@"\\") != -1);

        var upn = usrName.Split('\\');

        // With more than one backslash only the first two segments are kept; with none, the domain
        // stays empty.
        if (upn.Length > 1)
        {
            UserDomain = upn[0];
            UserName = upn[1];
        }
        else
        {
            UserName = upn[0];
        }
    }

    public override bool Equals(object obj)
    {
        if (obj == null || GetType() != obj.GetType())
        {
            return false;
        }

        return string.Compare(UserName, (obj as AibUser).UserName) == 0 &&
               string.Compare(UserDomain, (obj as AibUser).UserDomain) == 0;
    }

    /// <summary>
    /// Combines the hashes of both parts with XOR, matching Equals, which also compares both parts.
    /// </summary>
    public override int GetHashCode()
    {
        return StringComparer.CurrentCulture.GetHashCode(UserName) ^
               StringComparer.CurrentCulture.GetHashCode(UserDomain);
    }
}
