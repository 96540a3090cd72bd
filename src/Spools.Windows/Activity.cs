/*
 * Holds one timestamped message; Category defaults to "changes" and Restorable to null.
 */
namespace Spools.Windows;

public sealed record Activity(
  DateTimeOffset Time,
  string Message,
  string Category = "changes",
  StorageNode Restorable = null);
