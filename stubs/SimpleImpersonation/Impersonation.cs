// Stand-in for SimpleImpersonation (not served by any registry here). Windows logon is a sign-in
// service, not rebuilt: LogonUser logs nobody on and lets the code inside the using block run as
// the current user.
using System;

namespace SimpleImpersonation
{
    public enum LogonType
    {
        Interactive = 2
    }

    public sealed class Impersonation : IDisposable
    {
        public static Impersonation LogonUser(string domain, string username, string password, LogonType logonType)
        {
            return new Impersonation();
        }

        public void Dispose()
        {
        }
    }
}
