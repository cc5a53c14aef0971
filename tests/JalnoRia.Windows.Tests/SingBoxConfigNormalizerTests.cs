/*
 * Checks SingBoxConfigNormalizer on three cases. A legacy config has its DNS servers rewritten
 * into typed entries, gets a default domain resolver and gets stable TUN interface names, with one
 * log line per kind of change. A config already in the current format comes back as the same
 * string instance with nothing logged. A root that is not an object throws.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

public sealed class SingBoxConfigNormalizerTests
{
    private readonly SingBoxConfigNormalizer _normalizer = new();

    [Fact]
    public void NormalizeMigratesLegacyConfig()
    {
        // The three server addresses cover a DoH URL, the "local" keyword and a TLS address with a
        // port; the two "tun" inbounds around a "mixed" one test the naming count.
        const string legacy = """
            {
              "dns": { "servers": [
                { "tag": "remote", "address": "https://dns.example/dns-query", "detour": "direct" },
                { "tag": "system", "address": "local", "detour": "direct" },
                { "tag": "secure", "address": "tls://dot.example:8853", "detour": "proxy" }
              ] },
              "inbounds": [ { "type": "tun" }, { "type": "mixed" }, { "type": "tun" } ],
              "route": {}
            }
            """;
        var log = new List<string>();

        var result = JsonNode.Parse(_normalizer.Normalize(legacy, log.Add))!;

        var servers = result["dns"]!["servers"]!.AsArray();
        // The URL is split into type, host and path, and the "direct" detour is dropped.
        Assert.Equal("""{"tag":"remote","type":"https","server":"dns.example","path":"/dns-query"}""", servers[0]!.ToJsonString());
        Assert.Equal("""{"tag":"system","type":"local"}""", servers[1]!.ToJsonString());
        // A detour other than "direct" is kept, and the port moves into a numeric "server_port".
        Assert.Equal("""{"tag":"secure","detour":"proxy","type":"tls","server":"dot.example","server_port":8853}""", servers[2]!.ToJsonString());
        // The resolver is set to "system", the server whose address was "local".
        Assert.Equal("system", result["route"]!["default_domain_resolver"]!.GetValue<string>());
        var inbounds = result["inbounds"]!.AsArray();
        Assert.Equal("PIBox", inbounds[0]!["interface_name"]!.GetValue<string>());
        Assert.Null(inbounds[1]!["interface_name"]);
        // Only TUN inbounds are counted, so the second TUN is "PIBox 2" even though it is the
        // third inbound.
        Assert.Equal("PIBox 2", inbounds[2]!["interface_name"]!.GetValue<string>());
        Assert.Equal(
            [
                "Config DNS servers were migrated to the sing-box 1.14 format.",
                "Default domain resolver was set to DNS server 'system'.",
                "Stable PIBox TUN interface names were added to the runtime config."
            ],
            log);
    }

    [Fact]
    public void NormalizeReturnsCurrentConfigAsTheSameString()
    {
        const string current = """{ "dns": { "servers": [ { "tag": "system", "type": "local" } ] }, "route": { "default_domain_resolver": "system" } }""";
        var log = new List<string>();

        // Assert.Same proves nothing was reparsed into new text when no change was needed.
        Assert.Same(current, _normalizer.Normalize(current, log.Add));
        Assert.Empty(log);
    }

    [Fact]
    public void NormalizeThrowsWhenRootIsNotAnObject()
    {
        // ThrowsAny allows any exception type for an array root, while a null root must throw
        // JsonException in particular.
        Assert.ThrowsAny<Exception>(() => _normalizer.Normalize("[]", _ => { }));
        Assert.Throws<JsonException>(() => _normalizer.Normalize("null", _ => { }));
    }
}
