/*
 * Registers a nickname with a remote identity service over HTTPS. It posts the nickname and the
 * machine name as JSON and reads back an id, the nickname and a session credential. The
 * constructor accepts only an absolute https base URL, so requests never use plain HTTP. A
 * non-success status, or a null body, becomes an InvalidOperationException.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace Evtavel.CommandCenter;

internal sealed record RegistrationRequest(string Nickname, string DeviceName);
internal sealed record RegistrationResponse(string EvtavelId, string Nickname, string SessionCredential);

internal sealed class EvtavelIdentityClient
{
    private readonly Uri _baseUri;
    /// <summary>
    /// Each request fails after 15 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    internal EvtavelIdentityClient(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? parsed) || parsed.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The production identity endpoint must be an HTTPS URL.", nameof(baseUrl));
        _baseUri = parsed;
    }

    internal async Task<RegistrationResponse> RegisterAsync(string nickname, CancellationToken cancellationToken = default)
    {
        // Resolved by standard URI rules. If the base path lacks a trailing slash, its last
        // segment is replaced rather than extended.
        HttpResponseMessage response = await _http.PostAsJsonAsync(
            new Uri(_baseUri, "v1/identity/register"),
            new RegistrationRequest(nickname, Environment.MachineName),
            cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Registration failed ({(int)response.StatusCode}).");

        return await response.Content.ReadFromJsonAsync<RegistrationResponse>(cancellationToken)
            ?? throw new InvalidOperationException("The identity service returned an empty registration response.");
    }
}
