using System.Collections.Generic;
using System.Text.Json;
using System.Security.Principal;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using LibreHardwareMonitor.Hardware;

namespace RigCheck;

internal sealed record WmiRecord(
    IReadOnlyDictionary<string, object?> Values)
{
    public object? this[string propertyName]
        => Values.TryGetValue(propertyName, out var value) ? value : null;
}
