// The program's start, standing in for the phone: it starts the image service's stand-in on loopback and points the
// app's image service client at it, boots DordeVex as the phone does (App, Launching, /MainPage.xaml), then takes one
// command a line for the phone's screen and keys and prints what the screen shows after each one. The back key on the
// last page, quit or the end of the input closes the app (Closing).
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DordeVex;
using EldeFen.ServiceReference1;
using ImageService;
using Microsoft.Phone.Controls;
using WindowsPhone;

const string Help = @"commands:
  tap <name or text>                 tap what is shown (a button clicks, a box takes the keys)
  type <name> <text>                 type into a text box
  enter                              press Enter
  pick <list> <n> [<name or text>]   tap item n of a list, or something inside it
  item <list> <n> <menu item>        hold item n of a list and pick from its context menu
  button <n> | menu <n>              press an app bar button or menu item
  tappage | flick left|right|top|bottom | hold <link> | rotate <orientation> | back
  answer <text>                      answer the prompt
  web <address> <function> <answer>  what a page's function answers, e.g. web http://a.example getTitle A
  cookie <name>=<value>              the shown page sets a cookie
  suspend | resume | quit";

using ImageServer images = new ImageServer();
AppContext.SetData(ImageServiceClient.AddressSetting, images.ServiceAddress);
Device device = new Device
{
    AskUser = (text, buttons) =>
    {
        Console.Write(text + (buttons == MessageBoxButton.OK ? " [ok] " : " [ok/cancel] "));
        return Console.ReadLine()?.Trim() == "cancel" ? MessageBoxResult.Cancel : MessageBoxResult.OK;
    }
};
device.Boot(() => new App());
Console.Write(device.Screen());
string line;
while (!device.Closed && (line = Read(device)) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    string[] parts = words.Length > 1 ? words[1].Split(' ', 3) : new string[0];
    try
    {
        switch (words[0])
        {
            case "tap": device.Tap(words[1]); break;
            case "type": device.Type(parts[0], words[1].Substring(parts[0].Length).TrimStart()); break;
            case "enter": device.Key(Key.Enter); break;
            case "pick": device.Pick(parts[0], int.Parse(parts[1]), parts.Length > 2 ? parts[2] : null); break;
            case "item": device.ItemMenu(parts[0], int.Parse(parts[1]), parts[2]); break;
            case "button": device.AppBarButton(int.Parse(words[1])); break;
            case "menu": device.AppBarMenu(int.Parse(words[1])); break;
            case "tappage": device.TapPage(); break;
            case "flick": device.Flick(words[1]); break;
            case "hold": device.Hold(words[1]); break;
            case "rotate": device.Rotate(Enum.Parse<PageOrientation>(words[1], true)); break;
            case "back": device.Back(); break;
            case "answer": device.AnswerPrompt(words.Length > 1 ? words[1] : ""); break;
            case "web": device.SetPage(parts[0], parts[1], parts[2]); break;
            case "cookie": Cookie cookie = new Cookie(words[1].Split('=')[0], words[1].Split('=', 2)[1], "/", device.ShownPage.Host); device.Browser.GetCookies().Add(cookie); break;
            case "suspend": device.Suspend(); break;
            case "resume": device.Resume(); break;
            case "quit": device.Close(); break;
            default: Console.WriteLine(Help); continue;
        }
    }
    catch (Exception e) when (e is InvalidOperationException || e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
    {
        Console.WriteLine("! " + e.Message);
    }
    Console.Write(device.Screen());
}
if (!device.Closed)
{
    device.Close();
}
Console.WriteLine("(closed)");

// The phone's UI thread goes on while the person thinks: what the app waits for (a page's icon) arrives meanwhile.
static string Read(Device device)
{
    Task<string> read = Task.Factory.StartNew(Console.ReadLine, TaskCreationOptions.LongRunning);
    while (!read.Wait(20))
    {
        device.Pump(0);
    }
    return read.Result;
}
