/*
 * Checks that a snapshot taken where no samples are collected still carries the fixed 2-second
 * sample interval, the 600-second retention window and the event time, but an empty samples array.
 */
using System.Text.Json;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows.Tests;

public sealed class PerformanceHistoryRecorderTests
{
    [Fact]
    public void SnapshotOffWindowsReturnsEnvelopeWithoutSamples()
    {
        var eventAt = new DateTimeOffset(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);
        // The temporary folder only satisfies the constructor; the assertions read nothing from
        // it.
        using var recorder = new PerformanceHistoryRecorder(Path.GetTempPath());

        var snapshot = JsonSerializer.SerializeToElement(recorder.Snapshot(eventAt));

        Assert.Equal(2, snapshot.GetProperty("sampleSeconds").GetInt32());
        Assert.Equal(600, snapshot.GetProperty("retainedSeconds").GetInt32());
        Assert.Equal(eventAt, snapshot.GetProperty("eventAtUtc").GetDateTimeOffset());
        Assert.Equal(0, snapshot.GetProperty("samples").GetArrayLength());
    }
}
