namespace JalteNix.Model
{
    /// <summary>
    /// The core's permission numbers. Reader &lt; Editor &lt; Manager &lt; Owner; None means "not a
    /// member" (a revoke), NotSet means "no change asked for".
    /// </summary>
    public enum UserRole
    {
        None = 0, Reader = 1, Editor = 2, Manager = 3, Owner = 4, NotSet = 100
    }

    public enum PendingTresorState
    {
        InvitationReceived = 0, InvitationTimedOut = 1, InvitationAccepted = 2
    }
}
