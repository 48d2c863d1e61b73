// The example host: does Crestron Home's part for the driver, and no more.
// Usage: dotnet run --project example -- 127.0.0.1:4998 [asLights=True]
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.GlobalCache.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

/// <summary>
/// Runs the driver's platform from the command line. It applies a configuration built from the
/// arguments, then reads console commands until quit or end of input, and addresses paired devices
/// by their 1-based number in devices.
/// </summary>
static class Program
{
    /// <summary>
    /// Paired devices in pairing order; an entry's index plus one is the number shown and typed in
    /// commands. Pairing callbacks and the command loop both use it, so every access takes its
    /// lock.
    /// </summary>
    static readonly List<IPlatformExtension> devices = new List<IPlatformExtension>();

    static string state(IPlatformExtension device)
    {
        // Joins each property as key=value with single spaces, for example available=True.
        return string.Join(" ", device.Properties.Select(p => $"{p.Key}={p.Value}"));
    }

    static void paired(IPlatformExtension device)
    {
        int number;
        lock (devices)
        {
            // A device whose ID is already listed keeps its slot and number; a new one is
            // appended. With two devices listed, a new one gets number 3 from Count; re-pairing
            // the first finds index 0, stores it there and post-increments to number 1.
            number = devices.FindIndex(d => d.ID == device.ID);
            if (number < 0)
            {
                devices.Add(device);
                number = devices.Count;
            }
            else
                devices[number++] = device;
        }
        Console.WriteLine($"paired #{number} {device.Name} ({device.UxCategory}) {state(device)}");
        // The handlers capture number, so change and event lines carry the number fixed at this
        // pairing.
        device.onChanged = d => Console.WriteLine($"#{number} {d.Name}: {state(d)}");
        device.onEvent = (d, label) => Console.WriteLine($"#{number} {d.Name}: event {label}");
    }

    static void report(ConfigurationItemErrors errors)
    {
        // Null errors, or an empty set of errors, print nothing.
        foreach (var error in errors?.Errors ?? new Dictionary<string, string>())
            Console.WriteLine($"refused {error.Key}: {error.Value}");
    }

    static Dictionary<string, DriverEntityValue?> value(string key, string text)
    {
        return new Dictionary<string, DriverEntityValue?> { [key] = new DriverEntityValue(text) };
    }

    static void Main(string[] args)
    {
        // The paired handler is set before the configuration is applied below, so it is in place
        // for any pairing that follows.
        var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        platform.onPaired = paired;

        foreach (var item in platform.ConfigurationController.Args.Definition.Items)
            Console.WriteLine($"[{item.Step}] {item.Id} '{item.Label}' = {item.Value}");

        // Bare arguments are the IPTBL entries; key=value sets another item
        var values = value("IPTBL", string.Join(",", args.Where(arg => !arg.Contains('='))));
        // Each key=value argument splits at its first '=', so a value may itself contain '=';
        // asLights=True sets item asLights to True. A later duplicate key overwrites an earlier
        // one, and an IPTBL=... argument replaces the joined bare entries.
        foreach (var arg in args.Where(arg => arg.Contains('=')))
            values[arg.Substring(0, arg.IndexOf('='))] = new DriverEntityValue(arg.Substring(arg.IndexOf('=') + 1));
        report(platform.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Add, "Configuration", values));

        Console.WriteLine("commands: list | items N | set N KEY VALUE | run N ACTION [ARG] | quit");
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // At most four words are kept, and the fourth keeps its spaces: "set 2 name Hall
            // light" gives set, 2, name and "Hall light", and "run 1 A x y" passes "x y" as one
            // argument.
            var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            if (words[0] == "list")
            {
                lock (devices)
                    for (int i = 0; i < devices.Count; i++)
                        Console.WriteLine($"#{i + 1} {devices[i].Name} ({devices[i].UxCategory}) {state(devices[i])} actions: {string.Join(", ", devices[i].Actions.Keys)}");
                continue;
            }
            IPlatformExtension device = null;
            // The number must parse and fall in 1..Count; anything else leaves device null, and
            // the loop answers with no such device.
            lock (devices)
                if (words.Length > 1 && int.TryParse(words[1], out int number) && number >= 1 && number <= devices.Count)
                    device = devices[number - 1];
            if (device == null)
                Console.WriteLine("no such device: give a number from list");
            else if (words[0] == "items")
                foreach (var item in device.ConfigurationController.Args.Definition.Items)
                    Console.WriteLine($"{item.Id} '{item.Label}' {(item.Choices == null ? string.Empty : string.Join("|", item.Choices))}");
            else if (words[0] == "set" && words.Length == 4)
                report(device.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Update, "Configuration", value(words[2], words[3])));
            else if (words[0] == "run" && words.Length > 2)
            {
                // Skip(3) yields either no argument or exactly one, because the split stops at
                // four words.
                if (!device.run(words[2], words.Skip(3).ToArray()))
                    Console.WriteLine($"no such action: {words[2]}; {device.Name} has {string.Join(", ", device.Actions.Keys)}");
            }
            else
                Console.WriteLine("commands: list | items N | set N KEY VALUE | run N ACTION [ARG] | quit");
        }
        // Reached on quit or at end of input.
        platform.Dispose();
    }
}
