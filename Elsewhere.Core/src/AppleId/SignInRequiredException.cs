namespace Elsewhere.Core.AppleId;

/// No usable provisioning session, and the background sweep must not try interactively.
/// CustomerMustAct=true means the customer has to act before the flow can go on.
public sealed class SignInRequiredException:Exception {
    public SignInRequiredException(string message,bool customerMustAct):base(message) {
        CustomerMustAct=customerMustAct;
    }

    /// <summary>
    /// Fixed at construction. False means there is no session, but the customer is not yet asked to
    /// act.
    /// </summary>
    public bool CustomerMustAct{get;}
}
