// The host that stands in for the Android phone platform to run the app on this machine:
// starts the app and reads the user's and the web page's commands from standard input.
//   RALNEVEX_DATA=/tmp/d BLE_DEVICES=devices.json dotnet run --project stubs/Host [-- PageClass]
using System.Globalization;
using RALNEVEX.Host;

var dataFolder = Environment.GetEnvironmentVariable("RALNEVEX_DATA");
if (string.IsNullOrEmpty(dataFolder))
{
    Console.Error.WriteLine("usage: RALNEVEX_DATA=<folder> BLE_DEVICES=<devices.json> dotnet run --project stubs/Host [-- PageClass]");
    Console.Error.WriteLine("commands: show | tap <text or x:Name> | type <entry> <text> | done <entry> | select <row text> | back | js <message> | page <script start> <answer> | wait <seconds> | quit");
    return 2;
}

HostSession session;
try
{
    session = HostSession.Start(dataFolder, args.FirstOrDefault());
}
catch (Exception ex)
{
    Console.Error.WriteLine("start failed: " + ex);
    return 1;
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var (command, rest) = Split(line.Trim());
    if (command.Length == 0) continue;
    if (command == "quit") break;
    try
    {
        switch (command)
        {
            case "show": session.Show(); break;
            case "tap": session.Tap(rest); break;
            case "type": { var (name, text) = Split(rest); session.Type(name, text); break; }
            case "done": session.Done(rest); break;
            case "select": session.Select(rest); break;
            case "back": session.Back(); break;
            case "js": session.Js(rest); break;
            case "page":
                {
                    var (start, answer) = Split(rest);
                    if (start.Length == 0) session.Print("page: usage: page <script start> <answer>");
                    else session.SetPageAnswer(start, answer);
                    break;
                }
            case "wait":
                if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) session.Wait(seconds);
                else session.Print("wait: usage: wait <seconds>");
                break;
            default: session.Print("unknown command: " + command); break;
        }
    }
    catch (Exception ex)
    {
        session.PrintError(ex);
    }
}
session.Print("quit");
Environment.Exit(0); // the app's own threads (BLE, uploads) end with the process
return 0;

static (string first, string rest) Split(string text)
{
    int space = text.IndexOf(' ');
    return space < 0 ? (text, "") : (text[..space], text[(space + 1)..].Trim());
}
