/*
 * Holds a statement string and a signature string in one immutable record with value equality.
 */
namespace GameNavigator.Contracts;

public sealed record PackSignatureEnvelope(string Statement, string Signature);
