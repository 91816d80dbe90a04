// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware), which the package
// registry here does not serve. It has the real library's shape for the members RigCheck calls, so the
// real package can replace it without a change in src/. On Linux it reads real values: the CPU's total
// load from /proc/stat, the memory load from /proc/meminfo and CPU temperatures from /sys/class/thermal.
// It finds no GPU or storage hardware, as on a machine without them.
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// This enum holds only six hardware kinds, whereas the real library's enum also lists motherboard,
/// Super I/O, network, cooler, embedded controller, power supply and battery hardware.
/// </summary>
public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Memory,
    Storage
}

/// <summary>
/// Only temperature and load exist here, while the real enum has many more sensor kinds, such as
/// voltage, clock, power, fan and data.
/// </summary>
public enum SensorType
{
    Temperature,
    Load
}

public interface ISensor
{
    SensorType SensorType { get; }

    string Name { get; }

    float? Value { get; }

    Identifier Identifier { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }

    string Name { get; }

    Identifier Identifier { get; }

    ISensor[] Sensors { get; }

    IHardware[] SubHardware { get; }

    void Update();
}

public sealed class Identifier
{
    private readonly string _path;

    public Identifier(params string[] parts)
    {
        _path = "/" + string.Join("/", parts);
    }

    public override string ToString() => _path;
}

public sealed class Computer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }

    public bool IsGpuEnabled { get; set; }

    public bool IsMemoryEnabled { get; set; }

    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        if (IsCpuEnabled && File.Exists(ProcessorHardware.StatPath))
        {
            _hardware.Add(new ProcessorHardware());
        }

        if (IsMemoryEnabled && File.Exists(MemoryHardware.MemInfoPath))
        {
            _hardware.Add(new MemoryHardware());
        }
    }

    /// <summary>
    /// Close only empties the list in this stub, whereas the real Close also closes the hardware
    /// groups it opened.
    /// </summary>
    public void Close() => _hardware.Clear();
}

internal sealed class Sensor(string name, SensorType sensorType, Identifier identifier) : ISensor
{
    public SensorType SensorType { get; } = sensorType;

    public string Name { get; } = name;

    public float? Value { get; set; }

    public Identifier Identifier { get; } = identifier;
}

internal sealed class ProcessorHardware : IHardware
{
    internal const string StatPath = "/proc/stat";
    private const string ThermalPath = "/sys/class/thermal";
    private readonly Sensor _totalLoad;
    private readonly (Sensor Sensor, string Path)[] _temperatures;
    private (ulong Idle, ulong Total) _previous;

    public ProcessorHardware()
    {
        Name = File.ReadLines("/proc/cpuinfo")
            .Where(line => line.StartsWith("model name", StringComparison.Ordinal))
            .Select(line => line[(line.IndexOf(':') + 1)..].Trim())
            .FirstOrDefault() ?? "Processor";
        _totalLoad = new Sensor("CPU Total", SensorType.Load, new Identifier("cpu", "0", "load", "0"));
        _temperatures = (Directory.Exists(ThermalPath) ? Directory.GetDirectories(ThermalPath, "thermal_zone*") : [])
            .Where(zone => File.Exists(Path.Combine(zone, "temp")))
            .Order(StringComparer.Ordinal)
            .Select((zone, index) => (
                new Sensor(ReadFirstLine(Path.Combine(zone, "type")) ?? "CPU", SensorType.Temperature, new Identifier("cpu", "0", "temperature", index.ToString(CultureInfo.InvariantCulture))),
                Path.Combine(zone, "temp")))
            .ToArray();
        Sensors = [_totalLoad, .. _temperatures.Select(temperature => temperature.Sensor)];
        _previous = ReadCpuTimes();
    }

    public HardwareType HardwareType => HardwareType.Cpu;

    public string Name { get; }

    public Identifier Identifier { get; } = new("cpu", "0");

    public ISensor[] Sensors { get; }

    public IHardware[] SubHardware { get; } = [];

    public void Update()
    {
        var current = ReadCpuTimes();
        var total = current.Total - _previous.Total;
        if (total > 0)
        {
            _totalLoad.Value = (float)(100d * (total - (current.Idle - _previous.Idle)) / total);
            _previous = current;
        }

        foreach (var (sensor, path) in _temperatures)
        {
            sensor.Value = float.TryParse(ReadFirstLine(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliDegrees)
                ? milliDegrees / 1000f
                : null;
        }
    }

    // The first line of /proc/stat: "cpu user nice system idle iowait irq softirq steal ...", in clock ticks.
    private static (ulong Idle, ulong Total) ReadCpuTimes()
    {
        var ticks = File.ReadLines(StatPath).First()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Take(8)
            .Select(value => ulong.Parse(value, CultureInfo.InvariantCulture))
            .ToArray();
        return (ticks[3] + ticks[4], ticks.Aggregate(0UL, (sum, value) => sum + value));
    }

    private static string? ReadFirstLine(string path)
    {
        try
        {
            return File.ReadLines(path).FirstOrDefault()?.Trim();
        }
        catch (IOException)
        {
            return null;
        }
    }
}

internal sealed class MemoryHardware : IHardware
{
    internal const string MemInfoPath = "/proc/meminfo";
    private readonly Sensor _load = new("Memory", SensorType.Load, new Identifier("ram", "load", "0"));

    public MemoryHardware()
    {
        Sensors = [_load];
    }

    public HardwareType HardwareType => HardwareType.Memory;

    public string Name => "Generic Memory";

    public Identifier Identifier { get; } = new("ram");

    public ISensor[] Sensors { get; }

    public IHardware[] SubHardware { get; } = [];

    public void Update()
    {
        var values = File.ReadLines(MemInfoPath)
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => double.Parse(parts[1].Replace("kB", string.Empty), CultureInfo.InvariantCulture));
        var total = values["MemTotal"];
        _load.Value = (float)(100d * (total - values["MemAvailable"]) / total);
    }
}
