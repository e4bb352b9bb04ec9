using Unity.Netcode.Components;

// Client-owned position replicated to the host.
public class ClientAuthTransform : NetworkTransform
{
    /// <summary>
    /// Returning false lets the owning client write its own position, which NetworkTransform then
    /// replicates through the host to the others.
    /// </summary>
    protected override bool OnIsServerAuthoritative() => false;
}
