using System.Net.Http;

namespace GameNavigator.Setup;

internal static class ReleaseSignatureVerifier
{
    /// <summary>
    /// The client that the window uses, so its requests go through the retry and address-family
    /// logic of SetupConnectionState, with the server as the base address.
    /// </summary>
    internal static HttpClient SetupClient(string server)
    {
        var client = SetupHttpTransport.CreateClient();
        client.BaseAddress = new Uri(server);
        return client;
    }
}
