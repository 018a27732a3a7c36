/*
 * Immutable record of pipeline timings in milliseconds, peak levels, underrun and drop counters,
 * sample rate and backend name.
 */
namespace AlneVan.Core;

public sealed record PerformanceSnapshot(
    double InputBufferMs,
    double ProcessingMs,
    double InferenceP50Ms,
    double InferenceP95Ms,
    double OutputBufferMs,
    double AlgorithmMs,
    double EstimatedMs,
    float InputPeak,
    float OutputPeak,
    long Underruns,
    long DroppedBlocks,
    int SampleRate,
    string Backend);
