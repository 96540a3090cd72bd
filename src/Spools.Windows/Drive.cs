/*
 * Describes one drive by its identifier, organization, display and mount names, and permission
 * string.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;

namespace Spools.Windows;

public sealed record Drive(
    string Id, string OrganizationId, string Name, string MountName, string Permission);
