/*
 * Immutable rule pairing a name and geosite tag with domain and DNS server lists.
 */
namespace windows_clementine.Services;

internal sealed record RegionalBypassRule(
    string Name,
    string GeositeTag,
    string[] RegexpDomains,
    string[] DirectDomains,
    string[] DnsServers);
