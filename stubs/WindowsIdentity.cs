// Stand-in for System.Security.Principal.WindowsIdentity, which only Windows has. It identifies
// the current Linux user by its effective uid, written as the SID that Samba maps Unix users to.
using System.Runtime.InteropServices;

namespace System.Security.Principal;

public sealed class WindowsIdentity
{
    private WindowsIdentity(SecurityIdentifier user)
    {
        User = user;
    }

    public SecurityIdentifier? User { get; }

    public static WindowsIdentity GetCurrent() => new(new SecurityIdentifier("S-1-22-1-" + geteuid()));

    [DllImport("libc")]
    private static extern uint geteuid();
}

public sealed class SecurityIdentifier
{
    public SecurityIdentifier(string value)
    {
        Value = value;
    }

    public string Value { get; }
}
