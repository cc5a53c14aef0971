/*
 * Checks that diagnostic text and JSON are masked before they are shown. Text replaces each kind
 * of private value with a fixed marker and cuts to a length. Json drops secret-named properties,
 * masks strings and caps nesting.
 */
using System.Text.Json;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

public sealed class DiagnosticPrivacyTests
{
    [Fact]
    public void TextMasksEachKindOfPrivateValueAndCutsAtTheLimit()
    {
        // One input holds a secret assignment, a UUID, a URL, a user profile path and a
        // 90-character run, so each marker can be checked in one pass.
        var text = "password=hunter2 id 123e4567-e89b-12d3-a456-426614174000 at https://config.example/sub?key=1 "
                   + @"in C:\Users\alice\profile.json token " + new string('A', 90);

        Assert.Equal(
            "[redacted] id [redacted-uuid] at [address redacted] in [user path] token [opaque value]",
            DiagnosticPrivacy.Text(text));
        // The limit of 13 keeps exactly "[redacted] id" (10 + 3 characters), so the cut counts
        // masked characters, not raw input.
        Assert.Equal("[redacted] id", DiagnosticPrivacy.Text(text, 13));
        Assert.Equal("", DiagnosticPrivacy.Text(""));
    }

    [Fact]
    public void JsonDropsSensitivePropertiesMasksStringsAndLimitsDepth()
    {
        // Thirty nested arrays go deeper than the depth cap, so the cap has to cut in.
        var nested = new string('[', 30) + "1" + new string(']', 30);
        using var document = JsonDocument.Parse(
            $$"""{"Access-Token":"a","refresh_token":"b","PASSWORD":"c","note":"bearer xyz","count":3,"nested":{{nested}}}""");

        var result = DiagnosticPrivacy.Json(document.RootElement);

        // Token and password names are dropped whatever their case or separator; "note" survives
        // but its "bearer" value is masked.
        Assert.Equal(["note", "count", "nested"], result.EnumerateObject().Select(p => p.Name));
        Assert.Equal("[redacted]", result.GetProperty("note").GetString());
        Assert.Equal(3, result.GetProperty("count").GetInt32());
        var level = result.GetProperty("nested");
        var depth = 1;
        while (level.ValueKind == JsonValueKind.Array)
        {
            level = level[0];
            depth++;
        }

        // The depth counter starts at 1 on "nested" and adds 1 per step, so 25 means 24 arrays
        // survive before the marker string.
        Assert.Equal(25, depth);
        Assert.Equal("[depth limit]", level.GetString());
    }
}
