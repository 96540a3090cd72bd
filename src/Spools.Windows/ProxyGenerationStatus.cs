/*
 * Immutable snapshot of ready, pending and unavailable counts alongside the failure entries.
 */
namespace Spools.Windows;

public sealed record ProxyGenerationStatus(int Ready, int Pending, int Unavailable, ProxyFailure[] Failures);
