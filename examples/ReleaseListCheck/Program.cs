// Checks a release list, and its signature file when one is given, against the pinned key, as
// Setup does before it downloads Play; nothing is installed yet and no sequence has been seen.
using GameNavigator.Contracts;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: ReleaseListCheck <release-manifest.json> [<release-manifest.json.sig>]");
    return 2;
}
byte[] signature = args.Length == 2 ? File.ReadAllBytes(args[1]) : [];
var decision = ReleaseManifestTrust.Evaluate(File.ReadAllBytes(args[0]), signature, "", 0);
Console.WriteLine($"status: {decision.Status}, reason: {decision.Reason}, version: {decision.Version}, sequence: {decision.Sequence}");
if (decision.Status != ReleaseManifestStatus.Accepted) Console.WriteLine(ReleaseManifestTrust.Sentence(decision.Reason));
return decision.Status == ReleaseManifestStatus.Rejected ? 1 : 0;
