/*
 * Immutable records describing editing proxies keyed by file version; EditingProxies wraps an
 * array of them.
 */
namespace Spools.Windows;

public sealed record EditingProxy(
  string FileVersionId,
  string Status,
  string Url,
  long? ByteSize,
  DateTimeOffset? ExpiresAt,
  string ProxyManifestId,
  string FailureCode = null);

public sealed record EditingProxies(EditingProxy[] Proxies);
