/*
 * Loads a system configuration file and prints its hardware with connector ids and its paths with
 * their direction. For each external connector it prints the Rx and Tx sources and the
 * incompatible connectors, then keeps running so change events print until Enter is pressed.
 */
using System;
using System.IO;
using System.Linq;
using Keysight.InstrumentServices.Abstractions;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.SystemConfiguration;

// With no argument the file beside the executable is used; GetFullPath makes a relative argument
// absolute against the current directory.
var file = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "SystemConfiguration.xml"));
ISystemConfiguration configuration = new SystemConfiguration(file);

Console.WriteLine($"Hardware of {file}:");
foreach (var hardware in configuration.FindAll<IHardware>())
{
    Console.WriteLine($"  {hardware.GetType().Name}: {string.Join(", ", hardware.Connectors.Select(c => c.Id))}");
}

Console.WriteLine("Paths:");
foreach (var path in configuration.Paths)
{
    Console.WriteLine($"  {path.PathDirection}: {path}");
}

Console.WriteLine("External connectors:");
foreach (var connector in configuration.FindConnectors(c => c.External))
{
    var rx = configuration.GetSourceConnectors(connector.Id, Direction.Rx).Select(c => c.Id);
    var tx = configuration.GetSourceConnectors(connector.Id, Direction.Tx).Select(c => c.Id);
    Console.WriteLine($"  {connector.Id}: Rx from [{string.Join(", ", rx)}], Tx from [{string.Join(", ", tx)}], " +
                      $"incompatible with [{string.Join(", ", connector.Incompatible.Select(c => c.Id))}]");
}

configuration.ConfigurationChanged += (sender, changed) => Console.WriteLine($"ConfigurationChanged: {changed}");
Console.WriteLine($"Watching {file} for changes; press Enter to stop.");
// Blocking here keeps the process alive, so the handler can print each change event meanwhile.
Console.ReadLine();
