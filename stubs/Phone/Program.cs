// Stand-in for the phone: starts the app headless and reads commands from standard input, or
// from the file given with --commands. The phone's data folder is --data DIR (or MYDESK_DATA_DIR).
using Phone;

string dataDir = Environment.GetEnvironmentVariable("MYDESK_DATA_DIR") ?? Path.Combine(Path.GetTempPath(), "mydeskviewer-phone");
string commandsFile = null;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--data") dataDir = args[i + 1];
    if (args[i] == "--commands") commandsFile = args[i + 1];
}

using var phone = new PhoneHost(dataDir);
phone.DialogOpened += text => Console.WriteLine("  " + text);
phone.Start();
Console.WriteLine($"Phone started, data folder {phone.DataDir}. Commands: screen, tap TEXT[#N], type FIELD TEXT (or type TEXT into the focused entry), enter FIELD, answer TEXT, back, key CODE, touch down|move|up X Y, shot FILE.png, clipboard [TEXT], powersave on|off, wait MS, waitfor TEXT, quit");
Console.WriteLine(phone.Execute("screen"));

var input = commandsFile == null ? Console.In : new StreamReader(commandsFile);
string line;
while ((line = input.ReadLine()) != null)
{
    if (line.Trim() == "quit") break;
    if (commandsFile != null) Console.WriteLine("> " + line);
    try
    {
        var output = phone.Execute(line);
        if (output.Length > 0) Console.WriteLine(output);
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}
