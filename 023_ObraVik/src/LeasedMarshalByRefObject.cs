using System;
using System.Runtime.Remoting.Lifetime;

/// <summary>
/// Base for remoting objects. Each lease lasts one hour and is renewed to one hour on every call,
/// so a test client that goes idle longer than that loses its proxies.
/// </summary>
public class LeasedMarshalByRefObject : MarshalByRefObject
{
    public override object InitializeLifetimeService()
    {
        ILease lease = (ILease)base.InitializeLifetimeService();
        lease.InitialLeaseTime = TimeSpan.FromHours(1);
        lease.RenewOnCallTime = TimeSpan.FromHours(1);
        lease.SponsorshipTimeout = TimeSpan.FromHours(1);
        return lease;
    }
}
