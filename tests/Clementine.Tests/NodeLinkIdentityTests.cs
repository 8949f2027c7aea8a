/*
 * Checks that NodeLinkIdentity finds a stored node by its link after the remark after '#' changes,
 * while any other change to the link, or a null link, finds nothing.
 */
using windows_clementine.Models;
using windows_clementine.Services;

namespace windows_clementine.Tests;

public class NodeLinkIdentityTests
{
    internal static VlessProfile Node(string link) => new()
    {
        OriginalLink = link,
        DisplayName = link[(link.IndexOf('#') + 1)..],
        Id = "id",
        Host = "nl.example",
        Port = 443,
        Encryption = "none",
        Security = "reality",
        NetworkType = "tcp"
    };

    [Fact]
    public void NodeIsFoundAgainAfterItsRemarkChanges()
    {
        var profiles = new[] { Node("vless://a@nl.example:443?sni=x#Амстердам"), Node("vless://b@nl.example:443?sni=x#Amsterdam") };

        Assert.Same(profiles[1], NodeLinkIdentity.FindInList(profiles, "vless://b@nl.example:443?sni=x#Amsterdam"));
        // Node a was stored with the remark Амстердам, yet a link ending in Amsterdam still
        // returns it; changing sni from x to y below loses the match.
        Assert.Same(profiles[0], NodeLinkIdentity.FindInList(profiles, "vless://a@nl.example:443?sni=x#Amsterdam"));
        Assert.Null(NodeLinkIdentity.FindInList(profiles, "vless://a@nl.example:443?sni=y#Amsterdam"));
        Assert.Null(NodeLinkIdentity.FindInList(profiles, null));
        Assert.False(NodeLinkIdentity.SameNode(null, "#"));
    }
}
