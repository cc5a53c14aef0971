/*
 * Checks the version gate: numbers are compared part by part, and an unreadable version needs an
 * update.
 */
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

public sealed class ServiceCompatibilityTests
{
    [Theory]
    [InlineData("1.1.9", true)]
    [InlineData("1.2.0", false)]
    [InlineData("1.10", false)]
    [InlineData("unknown", true)]
    public void RequiresUpdateOnlyBelowRequiredVersion(string installed, bool expected)
    {
        Assert.Equal(expected, ServiceCompatibility.RequiresUpdate(installed));
    }
}
