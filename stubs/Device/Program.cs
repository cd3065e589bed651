// Stand-in for the phone: reads commands from standard input and prints the screen after each.
using VelteTec.Stubs.Device;

var dir = Environment.GetEnvironmentVariable("VELTETEC_DEVICE_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".veltetec-device");
using var host = DeviceHost.Start(dir);
Console.Write(host.Run("show"));
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    Console.Write(host.Run(line));
}
