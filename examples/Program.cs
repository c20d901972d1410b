// Example: load a patch-config.json with the Shared library, print each module's registry
// configuration, and copy a file while hashing it.
// Usage: dotnet run --project examples -- <patch-config.json> <file to copy>
using Microsoft.Extensions.Logging.Abstractions;
using Velriro.PatchManager.Shared.Core;
using Velriro.PatchManager.Shared.Extensions;

var configuration = await new ConfigurationManager(NullLogger<ConfigurationManager>.Instance).LoadConfigurationAsync(args[0]);
Console.WriteLine($"Patch {configuration.PatchInfo.Version}: {configuration.PatchInfo.Description}");

foreach (var (moduleName, registryConfig) in configuration.GetModuleRegistryConfigurations())
{
    Console.WriteLine($"{moduleName}: version at HKLM\\{registryConfig.Version.RegistryPath}\\{registryConfig.Version.KeyName}, " +
        $"install dir at HKLM\\{registryConfig.InstallPath.RegistryPath}\\{registryConfig.InstallPath.KeyName}, " +
        $"32-bit path {registryConfig.GetEffectiveRegistryPath(registryView32Bit: true)}");
}

await using var source = File.OpenRead(args[1]);
await using var destination = File.Create(args[1] + ".copy");
var hash = await source.CopyToWithHashAndProgressAsync(destination, source.Length,
    new Progress<long>(copied => Console.WriteLine($"{copied}/{source.Length} bytes")));
Console.WriteLine($"Copied to {args[1]}.copy, SHA-256 {hash}");
