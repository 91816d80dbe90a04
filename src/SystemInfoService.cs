/*
 * Gathers a machine's hardware and system details in two ways. Scan runs a fixed list of read
 * steps in order, each reading WMI classes or .NET APIs and adding rows through a Section over one
 * shared result list; a step that throws keeps the rows it already added and gains a provider row
 * with a user message, and the list is then trimmed and de-duplicated. GetLiveSensorSnapshot reads
 * current load and temperature sensors from a LibreHardwareMonitor Computer opened on first use
 * and closed by Dispose, with one lock guarding that state. ExportAsync forwards to
 * ReportExporter.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using LibreHardwareMonitor.Hardware;

namespace RigCheck;

internal sealed class SystemInfoService : IDisposable
{
    /// <summary>
    /// WMI namespace for the MSFT_ storage classes; the Win32_ classes use Query's default
    /// root\cimv2.
    /// </summary>
    private const string StorageScope = @"root\Microsoft\Windows\Storage";
    /// <summary>
    /// Binary units: a 'GB' here is 1,073,741,824 bytes.
    /// </summary>
    private const double Gigabyte = 1024d * 1024 * 1024;
    private const double Terabyte = Gigabyte * 1024;

    // The sections a health check needs: a failed query there is an error, elsewhere a warning.
    private static readonly string[] RequiredSections = ["Operating System", "Computer", "CPU", "Memory", "Storage"];

    /// <summary>
    /// Keys are strings because Text turns WMI numbers into invariant strings before Code looks
    /// them up; codes absent from a table show as the raw number.
    /// </summary>
    private static readonly Dictionary<string, string> MediaTypes = new()
    {
        ["0"] = "Unspecified", ["3"] = "HDD", ["4"] = "SSD", ["5"] = "SCM"
    };

    private static readonly Dictionary<string, string> BusTypes = new()
    {
        ["1"] = "SCSI", ["2"] = "ATAPI", ["3"] = "ATA", ["4"] = "IEEE 1394", ["5"] = "SSA", ["6"] = "Fibre Channel",
        ["7"] = "USB", ["8"] = "RAID", ["9"] = "iSCSI", ["10"] = "SAS", ["11"] = "SATA", ["12"] = "SD", ["13"] = "MMC",
        ["15"] = "File-backed virtual", ["16"] = "Storage Spaces", ["17"] = "NVMe"
    };

    private static readonly Dictionary<string, string> HealthStatuses = new()
    {
        ["0"] = "Healthy", ["1"] = "Warning", ["2"] = "Unhealthy", ["5"] = "Unknown"
    };

    private static readonly Dictionary<string, string> OperationalStatuses = new()
    {
        ["0"] = "Unknown", ["2"] = "OK", ["3"] = "Degraded", ["5"] = "Predictive Failure", ["6"] = "Error",
        ["7"] = "Non-Recoverable Error", ["10"] = "Stopped", ["11"] = "In Service", ["13"] = "Lost Communication"
    };

    /// <summary>
    /// Guards _computer and _disposed, so a snapshot and Dispose never run at once.
    /// </summary>
    private readonly object _sensorSync = new();
    private Computer? _computer;
    private bool _disposed;

    /// <summary>
    /// Runs the blocking scan on a pool thread; a token already canceled cancels the task without
    /// running it, and a later cancellation ends Scan between steps with
    /// OperationCanceledException.
    /// </summary>
    public Task<IReadOnlyList<SpecItem>> ScanAsync(IProgress<ScanProgress> progress, CancellationToken cancellationToken) =>
        Task.Run(() => Scan(progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Drops items whose category or name is blank, trims all three strings (a null value becomes
    /// empty) and removes items that are equal after trimming, keeping first appearances in order.
    /// Items with an empty value are kept.
    /// </summary>
    public static IReadOnlyList<SpecItem> NormalizeSpecs(IEnumerable<SpecItem> specs) =>
        specs.Where(spec => !string.IsNullOrWhiteSpace(spec.Category) && !string.IsNullOrWhiteSpace(spec.Name))
            .Select(spec => spec with { Category = spec.Category.Trim(), Name = spec.Name.Trim(), Value = spec.Value?.Trim() ?? string.Empty })
            .Distinct()
            .ToArray();

    public Task ExportAsync(IEnumerable<SpecItem> specs, string filePath, ExportOptions options, CancellationToken cancellationToken) =>
        ReportExporter.ExportAsync(specs, filePath, options, cancellationToken);

    /// <summary>
    /// The first call creates and opens the Computer with CPU, GPU, memory and storage sensors;
    /// later calls reuse it. After Dispose it throws ObjectDisposedException.
    /// </summary>
    public LiveSensorSnapshot GetLiveSensorSnapshot()
    {
        lock (_sensorSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_computer is null)
            {
                _computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMemoryEnabled = true, IsStorageEnabled = true };
                _computer.Open();
            }

            // Sub-hardware is flattened in and every node updated first, since sensor values only
            // refresh on Update.
            var hardware = _computer.Hardware.SelectMany(Flatten).ToList();
            foreach (var item in hardware)
            {
                item.Update();
            }

            var sensors = hardware.SelectMany(item => item.Sensors.Select(sensor => new SensorReading(item, sensor))).ToList();
            var temperatures = sensors.Where(reading => reading.Sensor.SensorType == SensorType.Temperature).ToList();
            // Only CPU temperatures that have a value, so MaxBy compares real readings.
            var cpuTemperatures = temperatures.Where(reading => reading.Hardware.HardwareType == HardwareType.Cpu && reading.Sensor.Value is not null).ToList();
            // Each metric picks one sensor: CPU temperature prefers 'CPU Package' and falls back
            // to the hottest CPU sensor, and the drive figure is the hottest storage temperature.
            // When nothing matches, Find or MaxBy gives null and Metric reports a null value with
            // the missing message.
            var metrics = new[]
            {
                Metric("cpu-usage", "CPU", "Processor usage", "%",
                    Find(sensors, IsCpu, SensorType.Load, "CPU Total"), "No processor load sensor was found"),
                Metric("cpu-temperature", "CPU", "Processor temperature", "°C",
                    cpuTemperatures.FirstOrDefault(reading => reading.Sensor.Name == "CPU Package") ?? cpuTemperatures.MaxBy(reading => reading.Sensor.Value),
                    "No processor temperature sensor was found"),
                Metric("gpu-usage", "GPU", "Graphics usage", "%",
                    Find(sensors, IsGpu, SensorType.Load, "GPU Core"), "No graphics load sensor was found"),
                Metric("gpu-temperature", "GPU", "Graphics temperature", "°C",
                    Find(sensors, IsGpu, SensorType.Temperature, "GPU Core"), "No graphics temperature sensor was found"),
                Metric("memory-usage", "Memory", "Memory usage", "%",
                    Find(sensors, type => type == HardwareType.Memory, SensorType.Load, "Memory"), "No memory load sensor was found"),
                Metric("drive-temperature", "Drive", "Hottest drive", "°C",
                    temperatures.Where(reading => reading.Hardware.HardwareType == HardwareType.Storage && reading.Sensor.Value is not null)
                        .MaxBy(reading => reading.Sensor.Value),
                    "No drive temperature sensor was found")
            };

            // Besides the metrics, lists every temperature sensor, including ones whose value is
            // null, with a category and the hardware identifier.
            return new LiveSensorSnapshot(
                metrics,
                temperatures.Select(reading => new TemperatureReading(
                        CategoryOf(reading.Hardware.HardwareType),
                        reading.Hardware.Name,
                        reading.Sensor.Name,
                        reading.Sensor.Value,
                        reading.Hardware.Identifier.ToString()))
                    .ToArray());
        }
    }

    /// <summary>
    /// Marks disposed before closing, so later snapshots throw; a second call finds _computer null
    /// and only sets the flag again.
    /// </summary>
    public void Dispose()
    {
        lock (_sensorSync)
        {
            _disposed = true;
            _computer?.Close();
            _computer = null;
        }
    }

    /// <summary>
    /// Steps run in this order and their rows appear in it; progress reports the zero-based step
    /// index before each one, then steps.Length of steps.Length at the end.
    /// </summary>
    private static IReadOnlyList<SpecItem> Scan(IProgress<ScanProgress> progress, CancellationToken cancellationToken)
    {
        (string Category, Action<Section> Read)[] steps =
        [
            ("Operating System", ReadOperatingSystem),
            ("Computer", ReadComputer),
            ("Battery", ReadBattery),
            ("BIOS", ReadBios),
            ("Boot", ReadBoot),
            ("Motherboard", ReadMotherboard),
            ("CPU", ReadProcessor),
            ("Memory", ReadMemory),
            ("Graphics", ReadGraphics),
            ("Audio", ReadAudio),
            ("Storage", ReadStorage),
            ("Storage Health", ReadStorageHealth),
            ("Drives", ReadDrives),
            ("Network", ReadNetwork),
            ("Display", ReadDisplay),
            ("Peripherals", ReadPeripherals),
            ("Runtime", ReadRuntime)
        ];

        var items = new List<SpecItem>();
        for (var index = 0; index < steps.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (category, read) = steps[index];
            progress.Report(new ScanProgress(index, steps.Length, category));
            // A fresh Section per step over the shared list, so each row carries that step's
            // category.
            var section = new Section(category, items);
            try
            {
                read(section);
            }
            catch (Exception exception)
            {
                // Any failure, even after some rows were added, is logged and turned into one row
                // named after the provider, such as 'Win32_Processor Provider'; exceptions not
                // raised by Query are attributed to '.NET' with a generic message. Failures in the
                // five required sections are errors, others warnings.
                AppLogger.Error("Scan " + category, exception);
                var failure = exception as SpecQueryException
                    ?? new SpecQueryException(".NET", "Windows did not return this information.", exception);
                section.Add(
                    failure.Provider + " Provider",
                    failure.UserMessage,
                    severity: RequiredSections.Contains(category) ? SpecSeverity.Error : SpecSeverity.Warning);
            }
        }

        progress.Report(new ScanProgress(steps.Length, steps.Length, "Scan complete"));
        return NormalizeSpecs(items);
    }

    private static void ReadOperatingSystem(Section section)
    {
        foreach (var system in Query("Win32_OperatingSystem"))
        {
            section.Add("Name", Text(system, "Caption"));
            section.Add("Version", Text(system, "Version"));
            section.Add("Build Number", Text(system, "BuildNumber"));
            section.Add("Architecture", Text(system, "OSArchitecture"));
            section.Add("Installed", Date(system, "InstallDate"));
            section.Add("Serial Number", Text(system, "SerialNumber"), isSensitive: true);
        }
    }

    private static void ReadComputer(Section section)
    {
        // Added before the WMI query, so the name is kept even if the query fails.
        section.Add("Computer Name", Environment.MachineName, isSensitive: true);
        foreach (var system in Query("Win32_ComputerSystem"))
        {
            section.Add("Manufacturer", Text(system, "Manufacturer"));
            section.Add("Model", Text(system, "Model"));
            section.Add("System Type", Text(system, "SystemType"));
            // TotalPhysicalMemory is in bytes; 17,179,869,184 shows as '16 GB'.
            section.Add("Total Physical Memory", Size(Number(system, "TotalPhysicalMemory")));
        }
    }

    private static void ReadBattery(Section section)
    {
        var batteries = Query("Win32_Battery");
        // With no battery instance the section still gets a status row instead of staying empty.
        if (batteries.Count == 0)
        {
            section.Add("Status", "No battery found");
        }

        foreach (var battery in batteries)
        {
            section.Add("Name", Text(battery, "Name"));
            // WithUnit keeps a missing charge empty, so the row is dropped rather than showing '%'
            // alone.
            section.Add("Charge Remaining", WithUnit(Text(battery, "EstimatedChargeRemaining"), "%"));
        }
    }

    private static void ReadBios(Section section)
    {
        foreach (var bios in Query("Win32_BIOS"))
        {
            section.Add("Manufacturer", Text(bios, "Manufacturer"));
            section.Add("Version", Text(bios, "SMBIOSBIOSVersion"));
            section.Add("Release Date", Date(bios, "ReleaseDate"));
            section.Add("Serial Number", Text(bios, "SerialNumber"), isSensitive: true);
        }
    }

    private static void ReadBoot(Section section)
    {
        foreach (var system in Query("Win32_OperatingSystem"))
        {
            // LastBootUpTime is a DMTF datetime string; the converter gives local time, which
            // matches DateTime.Now.
            var lastBoot = ManagementDateTimeConverter.ToDateTime(Text(system, "LastBootUpTime"));
            var uptime = DateTime.Now - lastBoot;
            section.Add("Last Boot", lastBoot.ToString("g", CultureInfo.CurrentCulture));
            // Whole days plus the remaining hours and minutes: 53 h 7 min of uptime prints '2
            // day(s), 5 hour(s), 7 minute(s)'.
            section.Add("Uptime", $"{(int)uptime.TotalDays} day(s), {uptime.Hours} hour(s), {uptime.Minutes} minute(s)");
        }
    }

    private static void ReadMotherboard(Section section)
    {
        foreach (var board in Query("Win32_BaseBoard"))
        {
            section.Add("Manufacturer", Text(board, "Manufacturer"));
            section.Add("Model", Text(board, "Product"));
            section.Add("Version", Text(board, "Version"));
            section.Add("Serial Number", Text(board, "SerialNumber"), isSensitive: true);
        }
    }

    private static void ReadProcessor(Section section)
    {
        foreach (var processor in Query("Win32_Processor"))
        {
            section.Add("Name", Text(processor, "Name"));
            section.Add("Cores", Text(processor, "NumberOfCores"));
            section.Add("Logical Processors", Text(processor, "NumberOfLogicalProcessors"));
            section.Add("Maximum Speed", WithUnit(Text(processor, "MaxClockSpeed"), " MHz"));
            section.Add("Socket", Text(processor, "SocketDesignation"));
        }
    }

    private static void ReadMemory(Section section)
    {
        var modules = Query("Win32_PhysicalMemory");
        // Totals MemoryDevices over all memory arrays; an array without the value counts as 0, and
        // a total of 0 adds no row.
        var slots = Query("Win32_PhysicalMemoryArray").Sum(array => Number(array, "MemoryDevices") ?? 0);
        if (modules.Count > 0)
        {
            // Module capacities in bytes are summed; a module without Capacity adds 0.
            section.Add("Installed RAM", Size(modules.Sum(module => Number(module, "Capacity") ?? 0)));
            section.Add("Installed Modules", modules.Count.ToString(CultureInfo.CurrentCulture));
        }

        if (slots > 0)
        {
            section.Add("Memory Slots", slots.ToString(CultureInfo.CurrentCulture));
        }

        foreach (var system in Query("Win32_OperatingSystem"))
        {
            // Both values share a unit, so the ratio needs no conversion; a missing or zero total
            // is skipped, which also avoids dividing by zero. Total 16,000,000 and free 4,000,000
            // give '75%'.
            if (Number(system, "TotalVisibleMemorySize") is > 0 and var total && Number(system, "FreePhysicalMemory") is { } free)
            {
                section.Add("Memory Use at Scan", ((total - free) / total * 100).ToString("0", CultureInfo.CurrentCulture) + "%");
            }
        }

        foreach (var module in modules)
        {
            // One row per module named by its slot locator, with empty details skipped: 8 GB at
            // speed 3200 with no maker or part gives '8 GB, 3200 MT/s'. All-empty details drop the
            // row in Section; an empty locator is removed later by NormalizeSpecs.
            string[] details =
            [
                Size(Number(module, "Capacity")),
                WithUnit(Text(module, "Speed"), " MT/s"),
                Text(module, "Manufacturer"),
                Text(module, "PartNumber")
            ];
            section.Add(Text(module, "DeviceLocator"), string.Join(", ", details.Where(detail => detail.Length > 0)));
        }
    }

    private static void ReadGraphics(Section section)
    {
        foreach (var controller in Query("Win32_VideoController"))
        {
            section.Add("Adapter", Text(controller, "Name"));
            section.Add("Driver Version", Text(controller, "DriverVersion"));
            section.Add("Video Memory", Size(Number(controller, "AdapterRAM")));
        }
    }

    private static void ReadAudio(Section section)
    {
        foreach (var device in Query("Win32_SoundDevice"))
        {
            section.Add("Device", Text(device, "Name"));
        }
    }

    private static void ReadStorage(Section section)
    {
        // Queried once and matched per drive; if this query fails, Query throws and the whole
        // Storage step becomes an error row.
        var physicalDisks = Query("MSFT_PhysicalDisk", StorageScope);
        foreach (var drive in Query("Win32_DiskDrive"))
        {
            // Baseline from Win32_DiskDrive; the fields only MSFT_PhysicalDisk supplies start
            // empty.
            var disk = new DiskInfo(
                DisplayName: Text(drive, "Model"),
                SerialNumber: Text(drive, "SerialNumber"),
                Size: Size(Number(drive, "Size")),
                InterfaceType: Text(drive, "InterfaceType"),
                MediaType: Text(drive, "MediaType"),
                Partitions: Text(drive, "Partitions"),
                BytesPerSector: Text(drive, "BytesPerSector"),
                ScsiBus: Text(drive, "SCSIBus"),
                ScsiTargetId: Text(drive, "SCSITargetId"),
                BusType: string.Empty,
                SpindleSpeed: string.Empty,
                HealthStatus: string.Empty,
                OperationalStatus: Text(drive, "Status"),
                FirmwareVersion: Text(drive, "FirmwareRevision"),
                LogicalSectorSize: string.Empty,
                PhysicalSectorSize: string.Empty,
                FriendlyName: Text(drive, "Caption"));

            // MSFT_PhysicalDisk's DeviceId is the Win32_DiskDrive Index of the same disk; its values come first.
            var physical = physicalDisks.FirstOrDefault(candidate => Text(candidate, "DeviceId") == Text(drive, "Index"));
            if (physical is not null)
            {
                // A spindle speed of 0 is shown as solid-state, a value between 0 and
                // uint.MaxValue as RPM, and uint.MaxValue or a missing value is left empty.
                var spindleSpeed = Number(physical, "SpindleSpeed");
                // Leaves DisplayName, interface, partition, bytes-per-sector and SCSI fields
                // empty, the ones only Win32_DiskDrive provides; media type, bus type, health and
                // operational status are translated through the code tables.
                disk = new DiskInfo(
                    DisplayName: string.Empty,
                    SerialNumber: Text(physical, "SerialNumber"),
                    Size: Size(Number(physical, "Size")),
                    InterfaceType: string.Empty,
                    MediaType: Code(physical, "MediaType", MediaTypes),
                    Partitions: string.Empty,
                    BytesPerSector: string.Empty,
                    ScsiBus: string.Empty,
                    ScsiTargetId: string.Empty,
                    BusType: Code(physical, "BusType", BusTypes),
                    SpindleSpeed: spindleSpeed switch
                    {
                        0 => "None (solid-state)",
                        > 0 and < uint.MaxValue => spindleSpeed.Value.ToString(CultureInfo.CurrentCulture) + " RPM",
                        _ => string.Empty
                    },
                    HealthStatus: Code(physical, "HealthStatus", HealthStatuses),
                    OperationalStatus: Code(physical, "OperationalStatus", OperationalStatuses),
                    FirmwareVersion: Text(physical, "FirmwareVersion"),
                    LogicalSectorSize: Text(physical, "LogicalSectorSize"),
                    PhysicalSectorSize: Text(physical, "PhysicalSectorSize"),
                    FriendlyName: Text(physical, "FriendlyName")).Merge(disk);
            }

            // Every row is prefixed with the drive's display name; Section drops empty values, so
            // a disk shows only the fields some source filled.
            section.Add(disk.DisplayName + " Serial Number", disk.SerialNumber, isSensitive: true);
            section.Add(disk.DisplayName + " Size", disk.Size);
            section.Add(disk.DisplayName + " Interface", disk.InterfaceType);
            section.Add(disk.DisplayName + " Media Type", disk.MediaType);
            section.Add(disk.DisplayName + " Partitions", disk.Partitions);
            section.Add(disk.DisplayName + " Bytes per Sector", disk.BytesPerSector);
            section.Add(disk.DisplayName + " SCSI Bus", disk.ScsiBus);
            section.Add(disk.DisplayName + " SCSI Target ID", disk.ScsiTargetId);
            section.Add(disk.DisplayName + " Bus Type", disk.BusType);
            section.Add(disk.DisplayName + " Spindle Speed", disk.SpindleSpeed);
            section.Add(disk.DisplayName + " Health Status", disk.HealthStatus);
            section.Add(disk.DisplayName + " Operational Status", disk.OperationalStatus);
            section.Add(disk.DisplayName + " Firmware", disk.FirmwareVersion);
            section.Add(disk.DisplayName + " Logical Sector Size", disk.LogicalSectorSize);
            section.Add(disk.DisplayName + " Physical Sector Size", disk.PhysicalSectorSize);
            section.Add(disk.DisplayName + " Friendly Name", disk.FriendlyName);
        }
    }

    private static void ReadStorageHealth(Section section)
    {
        // Severity comes from the raw code rather than its name, so '2' is an error, '1' a warning
        // and anything else information.
        var disks = Query("MSFT_PhysicalDisk", StorageScope);
        foreach (var disk in disks)
        {
            section.Add(
                Text(disk, "FriendlyName") + " Health Summary",
                Code(disk, "HealthStatus", HealthStatuses),
                severity: Text(disk, "HealthStatus") switch
                {
                    "2" => SpecSeverity.Error,
                    "1" => SpecSeverity.Warning,
                    _ => SpecSeverity.Information
                });
        }

        // Reliability counters are read only as administrator; otherwise a warning row is added
        // and the step ends, keeping the health rows above.
        if (!IsAdministrator())
        {
            section.Add(
                "Reliability Counters Provider",
                "Drive temperature, wear and error counters need administrator rights. Run RigCheck as administrator to read them.",
                severity: SpecSeverity.Warning);
            return;
        }

        foreach (var counter in Query("MSFT_StorageReliabilityCounter", StorageScope))
        {
            // Counters are labeled with the friendly name of the disk with the same DeviceId, or
            // 'Disk ' plus the id when none matches.
            var name = disks.Where(disk => Text(disk, "DeviceId") == Text(counter, "DeviceId"))
                .Select(disk => Text(disk, "FriendlyName"))
                .FirstOrDefault() ?? "Disk " + Text(counter, "DeviceId");
            // Zero or missing temperatures add no row.
            if (Number(counter, "Temperature") is > 0 and var temperature)
            {
                section.Add(name + " Temperature", temperature.ToString(CultureInfo.CurrentCulture) + " °C");
            }

            // Life remaining is 100 minus Wear, so Wear 3 gives '97%'.
            if (Number(counter, "Wear") is { } wear)
            {
                section.Add(name + " Estimated Life Remaining", (100 - wear).ToString(CultureInfo.CurrentCulture) + "%");
            }

            // Error counts have no unit, so they print as 'Read 0, Write 0'.
            section.Add(name + " Uncorrected Errors", ReadAndWrite(counter, "ReadErrorsUncorrected", "WriteErrorsUncorrected", string.Empty));
            section.Add(name + " Maximum Latency", ReadAndWrite(counter, "ReadLatencyMax", "WriteLatencyMax", " ms"));
        }
    }

    private static void ReadDrives(Section section)
    {
        // IsReady is tested first so && skips reading TotalSize on drives that are not ready.
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.IsReady && drive.TotalSize > 0))
        {
            // 'C:\' becomes 'C:' in the row names.
            var name = drive.Name.TrimEnd('\\');
            // 120 GB free of 480 GB gives '25% free (120 GB of 480 GB)'.
            var percentage = drive.AvailableFreeSpace * 100d / drive.TotalSize;
            section.Add(
                name + " Free Space",
                $"{percentage.ToString("0.#", CultureInfo.CurrentCulture)}% free ({Size(drive.AvailableFreeSpace)} of {Size(drive.TotalSize)})");
            section.Add(name + " File System", drive.DriveFormat);
            section.Add(name + " Type", drive.DriveType.ToString());
        }
    }

    private static void ReadNetwork(Section section)
    {
        // Only adapters that are up and not loopback.
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToList();
        if (adapters.Count == 0)
        {
            section.Add("Status", "No connected network adapter found");
        }

        foreach (var adapter in adapters)
        {
            section.Add(adapter.Name + " Adapter", adapter.Description);
            section.Add(adapter.Name + " Type", adapter.NetworkInterfaceType.ToString());
            if (adapter.Speed > 0)
            {
                // Speed is in bits per second with integer division: 1,000,000,000 gives '1000
                // Mbps'.
                section.Add(adapter.Name + " Speed", (adapter.Speed / 1_000_000).ToString(CultureInfo.CurrentCulture) + " Mbps");
            }

            // MAC bytes as hyphen-separated hex pairs; the IPv4 row joins all IPv4 unicast
            // addresses and is dropped when there are none.
            section.Add(adapter.Name + " MAC Address", BitConverter.ToString(adapter.GetPhysicalAddress().GetAddressBytes()), isSensitive: true);
            section.Add(
                adapter.Name + " IPv4 Address",
                string.Join(", ", adapter.GetIPProperties().UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => address.Address.ToString())),
                isSensitive: true);
        }
    }

    private static void ReadDisplay(Section section)
    {
        // A missing ScreenWidth gives null and null > 0 is false, so monitors without a resolution
        // are filtered out.
        var monitors = Query("Win32_DesktopMonitor").Where(monitor => Number(monitor, "ScreenWidth") > 0).ToList();
        foreach (var monitor in monitors)
        {
            section.Add(Text(monitor, "Name") + " Resolution", $"{Text(monitor, "ScreenWidth")} × {Text(monitor, "ScreenHeight")}");
        }

        // Video controller resolutions are a fallback, used only when no monitor reported one.
        if (monitors.Count > 0)
        {
            return;
        }

        foreach (var controller in Query("Win32_VideoController").Where(controller => Number(controller, "CurrentHorizontalResolution") > 0))
        {
            section.Add(
                Text(controller, "Name") + " Resolution",
                $"{Text(controller, "CurrentHorizontalResolution")} × {Text(controller, "CurrentVerticalResolution")} at {Text(controller, "CurrentRefreshRate")} Hz");
        }
    }

    private static void ReadPeripherals(Section section)
    {
        foreach (var keyboard in Query("Win32_Keyboard"))
        {
            section.Add("Keyboard", Text(keyboard, "Description"));
        }

        foreach (var pointingDevice in Query("Win32_PointingDevice"))
        {
            section.Add("Pointing Device", Text(pointingDevice, "Name"));
        }
    }

    private static void ReadRuntime(Section section)
    {
        section.Add(".NET Version", RuntimeInformation.FrameworkDescription);
        section.Add("Operating System Architecture", RuntimeInformation.OSArchitecture.ToString());
        section.Add("Process Architecture", RuntimeInformation.ProcessArchitecture.ToString());
        section.Add("Privileges", IsAdministrator() ? "Administrator" : "Standard User");
    }

    /// <summary>
    /// Runs SELECT * against the class and copies each instance's properties into a
    /// case-insensitive dictionary, disposing the WMI object after the copy so the records outlive
    /// it.
    /// </summary>
    private static List<WmiRecord> Query(string className, string scope = @"root\cimv2")
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, "SELECT * FROM " + className);
            using var results = searcher.Get();
            var records = new List<WmiRecord>();
            foreach (var result in results)
            {
                using (result)
                {
                    records.Add(new WmiRecord(result.Properties.Cast<PropertyData>()
                        .ToDictionary(property => property.Name, property => (object?)property.Value, StringComparer.OrdinalIgnoreCase)));
                }
            }

            return records;
        }
        catch (Exception exception)
        {
            // Any failure during the query or enumeration is rethrown as SpecQueryException with
            // the class name as provider and a message chosen by exception type; Scan turns it
            // into a row.
            var userMessage = exception switch
            {
                UnauthorizedAccessException => "Windows refused access to this information. Run RigCheck as administrator and scan again.",
                PlatformNotSupportedException => "This information can only be read on Windows.",
                _ => "Windows Management Instrumentation did not return this information."
            };
            throw new SpecQueryException(className, userMessage, exception);
        }
    }

    /// <summary>
    /// Null becomes empty, strings are trimmed, arrays join their elements with ', ' (codes 2 and 3
    /// give '2, 3'), and other values use the invariant culture so Number can parse them back.
    /// </summary>
    private static string Text(WmiRecord record, string propertyName) => record[propertyName] switch
    {
        null => string.Empty,
        string text => text.Trim(),
        Array values => string.Join(", ", values.Cast<object>()),
        var value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>
    /// Null when the text is empty or not one number, including joined arrays such as '2, 3'.
    /// </summary>
    private static double? Number(WmiRecord record, string propertyName) =>
        double.TryParse(Text(record, propertyName), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// DMTF date to the current culture's short date; an empty value stays empty.
    /// </summary>
    private static string Date(WmiRecord record, string propertyName) =>
        Text(record, propertyName) is { Length: > 0 } text
            ? ManagementDateTimeConverter.ToDateTime(text).ToString("d", CultureInfo.CurrentCulture)
            : string.Empty;

    // WMI codes such as a disk's BusType; a list of codes, such as OperationalStatus, is named code by code.
    private static string Code(WmiRecord record, string propertyName, Dictionary<string, string> names) =>
        string.Join(", ", Text(record, propertyName)
            .Split(", ", StringSplitOptions.RemoveEmptyEntries)
            .Select(code => names.GetValueOrDefault(code, code)));

    /// <summary>
    /// Read 12 and write 40 with ' ms' give 'Read 12 ms, Write 40 ms'; if either is missing the
    /// result is empty and the row is dropped.
    /// </summary>
    private static string ReadAndWrite(WmiRecord record, string readProperty, string writeProperty, string unit)
    {
        var read = Text(record, readProperty);
        var write = Text(record, writeProperty);
        return read.Length > 0 && write.Length > 0 ? $"Read {read}{unit}, Write {write}{unit}" : string.Empty;
    }

    /// <summary>
    /// An empty value stays empty so Section drops the row instead of showing the unit alone.
    /// </summary>
    private static string WithUnit(string value, string unit) => value.Length > 0 ? value + unit : string.Empty;

    /// <summary>
    /// Binary units with one optional decimal: 2,000,398,934,016 bytes gives '1.8 TB' and
    /// 500,107,862,016 gives '465.8 GB'; null gives empty.
    /// </summary>
    private static string Size(double? bytes) => bytes switch
    {
        null => string.Empty,
        >= Terabyte => (bytes.Value / Terabyte).ToString("0.#", CultureInfo.CurrentCulture) + " TB",
        _ => (bytes.Value / Gigabyte).ToString("0.#", CultureInfo.CurrentCulture) + " GB"
    };

    /// <summary>
    /// Any failure to read the current identity counts as not administrator.
    /// </summary>
    private static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Depth-first, each node before its sub-hardware.
    /// </summary>
    private static IEnumerable<IHardware> Flatten(IHardware hardware) => [hardware, .. hardware.SubHardware.SelectMany(Flatten)];

    private static bool IsCpu(HardwareType type) => type == HardwareType.Cpu;

    private static bool IsGpu(HardwareType type) => type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// First reading whose hardware type passes the predicate and whose sensor type and name match
    /// exactly; null when none does.
    /// </summary>
    private static SensorReading? Find(IEnumerable<SensorReading> sensors, Func<HardwareType, bool> isHardware, SensorType sensorType, string name) =>
        sensors.FirstOrDefault(reading => isHardware(reading.Hardware.HardwareType) && reading.Sensor.SensorType == sensorType && reading.Sensor.Name == name);

    /// <summary>
    /// The detail shows the hardware name, or the missing message when no reading was found.
    /// </summary>
    private static LiveMetricReading Metric(string key, string category, string label, string unit, SensorReading? reading, string missingDetail) =>
        new(key, category, label, reading?.Sensor.Value, unit, reading?.Hardware.Name ?? missingDetail, 100);

    /// <summary>
    /// GPU vendors share 'GPU'; types without a case use their enum name.
    /// </summary>
    private static string CategoryOf(HardwareType type) => type switch
    {
        HardwareType.Cpu => "CPU",
        HardwareType.Memory => "Memory",
        HardwareType.Storage => "Drive",
        _ when IsGpu(type) => "GPU",
        _ => type.ToString()
    };

    private sealed record SensorReading(IHardware Hardware, ISensor Sensor);

    // Adds a scan step's values to the results under its category, leaving out values that are empty.
    private sealed class Section(string category, List<SpecItem> items)
    {
        /// <summary>
        /// Whitespace-only values are dropped too; names are not checked here, and blank ones are
        /// removed by NormalizeSpecs.
        /// </summary>
        public void Add(string name, string? value, bool isSensitive = false, SpecSeverity severity = SpecSeverity.Information)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                items.Add(new SpecItem(category, name, value, isSensitive, severity));
            }
        }
    }
}
