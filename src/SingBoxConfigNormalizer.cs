/*
 * Rewrites a JSON runtime config into the shape the service expects. Legacy DNS server addresses
 * become typed entries, the route gets a default domain resolver when it lacks one, and unnamed
 * TUN inbounds receive interface names. Normalize runs the three passes over one parsed tree, and
 * each pass reports whether it edited anything. The tree is serialized only when at least one pass
 * did; otherwise the input string is returned untouched, formatting included.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRia.Windows.Services;

public sealed class SingBoxConfigNormalizer
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public string Normalize(string json, Action<string> log)
    {
        // A JSON null root gives null here and leads to the JsonException below. A root that is an
        // array or a plain value makes AsObject throw InvalidOperationException instead.
        var root = JsonNode.Parse(json)?.AsObject();
        if (root is null)
        {
            throw new JsonException("Config root must be a JSON object.");
        }

        // DNS migration runs first so the resolver search can find servers just converted to type
        // local. Using |= keeps every pass running after an earlier one reports a change.
        var changed = NormalizeDnsServers(root, log);
        changed |= EnsureDefaultDomainResolver(root, log);
        changed |= EnsureTunInterfaceNames(root, log);
        return changed ? root.ToJsonString(JsonOptions) : json;
    }

    // TUN inbounds without an explicit `interface_name` get a stable, human-recognizable name.
    private static bool EnsureTunInterfaceNames(JsonObject root, Action<string> log)
    {
        if (root["inbounds"] is not JsonArray inbounds)
        {
            return false;
        }

        var changed = false;
        // Every TUN inbound is counted, named or not, so names follow position. For example, if
        // only the second of three lacks a name, it becomes "PIBox 2".
        var tunIndex = 0;
        foreach (var node in inbounds)
        {
            if (node is not JsonObject inbound)
            {
                continue;
            }

            if (!string.Equals(inbound["type"]?.GetValue<string>(), "tun", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            tunIndex++;
            if (string.IsNullOrWhiteSpace(inbound["interface_name"]?.GetValue<string>()))
            {
                inbound["interface_name"] = tunIndex == 1 ? "PIBox" : $"PIBox {tunIndex}";
                changed = true;
            }
        }

        if (changed)
        {
            log("Stable PIBox TUN interface names were added to the runtime config.");
        }

        return changed;
    }

    private static bool NormalizeDnsServers(JsonObject root, Action<string> log)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers)
        {
            return false;
        }

        var changed = false;
        foreach (var serverNode in servers)
        {
            if (serverNode is not JsonObject server)
            {
                continue;
            }

            // An entry that already has a type is in the new form and is left as it is.
            if (server.ContainsKey("type"))
            {
                continue;
            }

            var legacyAddress = server["address"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(legacyAddress))
            {
                continue;
            }

            if (string.Equals(legacyAddress, "local", StringComparison.OrdinalIgnoreCase))
            {
                server.Remove("address");
                server["type"] = "local";
                RemoveDirectDetour(server);
                changed = true;
                continue;
            }

            // Addresses that are not absolute URIs stay unchanged. So do URIs whose scheme
            // NormalizeDnsUriServer does not recognize.
            if (Uri.TryCreate(legacyAddress, UriKind.Absolute, out var uri))
            {
                changed |= NormalizeDnsUriServer(server, uri);
            }
        }

        if (changed)
        {
            log("Config DNS servers were migrated to the sing-box 1.14 format.");
        }

        return changed;
    }

    /// <summary>
    /// Example: an https address naming port 8443 and path /dns-query gives server set to the host,
    /// server_port 8443 and path /dns-query. When no port is given, the scheme's default is assumed
    /// and server_port is left out.
    /// </summary>
    private static bool NormalizeDnsUriServer(JsonObject server, Uri uri)
    {
        var type = uri.Scheme.ToLowerInvariant() switch
        {
            "https" => "https",
            "h3" => "h3",
            "tls" => "tls",
            "tcp" => "tcp",
            "udp" => "udp",
            "quic" => "quic",
            _ => null
        };

        if (type is null)
        {
            return false;
        }

        server.Remove("address");
        server["type"] = type;
        server["server"] = uri.Host;
        RemoveDirectDetour(server);
        if (!uri.IsDefaultPort)
        {
            server["server_port"] = uri.Port;
        }

        // Only the HTTP-based types carry a path, and a bare "/" counts as no path.
        if ((type == "https" || type == "h3") &&
            !string.IsNullOrWhiteSpace(uri.AbsolutePath) &&
            uri.AbsolutePath != "/")
        {
            server["path"] = uri.AbsolutePath;
        }

        return true;
    }

    private static bool EnsureDefaultDomainResolver(JsonObject root, Action<string> log)
    {
        if (root["route"] is not JsonObject route)
        {
            return false;
        }

        // A present key counts as configured, even when its value is null.
        if (route.ContainsKey("default_domain_resolver"))
        {
            return false;
        }

        // Prefers the first server of type local. If there is none, or its tag is missing, it uses
        // the first server with a non-blank tag.
        var resolverTag = FindLocalDnsTag(root) ?? FindFirstDnsTag(root);
        if (string.IsNullOrWhiteSpace(resolverTag))
        {
            return false;
        }

        route["default_domain_resolver"] = resolverTag;
        log($"Default domain resolver was set to DNS server '{resolverTag}'.");
        return true;
    }

    private static string? FindLocalDnsTag(JsonObject root)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers)
        {
            return null;
        }

        foreach (var serverNode in servers)
        {
            if (serverNode is not JsonObject server)
            {
                continue;
            }

            if (string.Equals(server["type"]?.GetValue<string>(), "local", StringComparison.OrdinalIgnoreCase))
            {
                return server["tag"]?.GetValue<string>();
            }
        }

        return null;
    }

    private static string? FindFirstDnsTag(JsonObject root)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers)
        {
            return null;
        }

        foreach (var serverNode in servers)
        {
            if (serverNode is not JsonObject server)
            {
                continue;
            }

            var tag = server["tag"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(tag))
            {
                return tag;
            }
        }

        return null;
    }

    private static void RemoveDirectDetour(JsonObject server)
    {
        if (string.Equals(server["detour"]?.GetValue<string>(), "direct", StringComparison.OrdinalIgnoreCase))
        {
            server.Remove("detour");
        }
    }
}
