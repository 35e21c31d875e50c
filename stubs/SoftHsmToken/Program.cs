// Stand-in for the operator's USB signing token: makes a SoftHSM2 token and prints how to use it.
// dotnet run --project stubs/SoftHsmToken -- [directory] [pin]
using Alrefen.Stubs.SoftHsm;

var directory = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alrefen-softhsm"));
var pin = args.Length > 1 ? args[1] : "1234";
if (Directory.Exists(Path.Combine(directory, "tokens")))
{
    Console.Error.WriteLine($"{directory} already holds a token; remove it or name another directory");
    return 1;
}

foreach (var certificate in SoftHsmTokenMaker.Create(directory, pin))
{
    Console.WriteLine($"certificate: {certificate.Subject} serial {certificate.SerialNumber}");
}

Console.WriteLine($"module: {SoftHsmTokenMaker.ModulePath}");
Console.WriteLine($"PIN: {pin}");
Console.WriteLine($"export SOFTHSM2_CONF={Path.Combine(directory, "softhsm2.conf")}");
return 0;
