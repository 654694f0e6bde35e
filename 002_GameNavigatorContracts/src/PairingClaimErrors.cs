/*
 * Fixed error code strings for a pairing claim that is unregistered, expired or already used.
 */
namespace GameNavigator.Contracts;

/// <summary>Pairing claim error codes.</summary>
public static class PairingClaimErrors
{
    public const string NotRegistered = "pairing-not-registered";
    public const string Expired = "pairing-expired";
    public const string AlreadyUsed = "pairing-already-used";
}
