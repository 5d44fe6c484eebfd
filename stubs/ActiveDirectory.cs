// Stand-in for the Active Directory domain (System.DirectoryServices.ActiveDirectory): Mono's
// Domain.GetCurrentDomain throws NotImplementedException, and no domain controller can be had
// here, so this machine is always taken as joined to no domain.
using System;

namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message) : base(message) { }
    }

    public class Domain
    {
        public static Domain GetCurrentDomain()
        {
            throw new ActiveDirectoryOperationException("The current security context is not associated with an Active Directory domain or forest.");
        }
    }
}
