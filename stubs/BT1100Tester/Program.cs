// Starts the tester stand-in by hand:
//   PNP_ENTITY_FOLDER=<folder> dotnet run --project stubs/BT1100Tester -- COM9 records.txt [--dfu] [--fail-flash] [image.bin]
// records.txt holds one record a line; image.bin receives a flashed image. Enter stops it.
using BT1100Tester;

List<string> arguments = args.ToList();
bool dfu = arguments.Remove("--dfu");
bool failFlash = arguments.Remove("--fail-flash");
string[] records = File.ReadAllLines(arguments[1]).Where(line => line.Length > 0).ToArray();

using (Tester tester = new Tester(arguments[0], records, dfu, arguments.ElementAtOrDefault(2)) { FailFlash = failFlash })
{
    Console.WriteLine($"BT1100 tester stand-in on {arguments[0]}; Enter stops it.");
    Console.ReadLine();
}
