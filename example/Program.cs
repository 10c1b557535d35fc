// Starts the plug-in as the game would, the local player hovering a chest, and prints what the
// screen shows. Usage (see README):
//   dotnet run --project example -- [--unbuilt] [--menu] [--set Key=Value] name:stack:weight:value[:quality] ...
using System.Collections.Generic;
using UnityEngine;

List<string> stacks = new List<string>();
bool unbuilt = false, menu = false;
string edit = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--unbuilt") unbuilt = true;
    else if (args[i] == "--menu") menu = true;
    else if (args[i] == "--set") edit = args[++i];
    else stacks.Add(args[i]);
}

Host.LoadPlugin();
Player player = Host.StartGame();
player.m_hovering = Host.CreateChest(stacks, unbuilt ? null : player).gameObject;

if (menu || edit != null)
{
    Menu.m_visible = true;
    EngineHost.RunFrame();
    if (edit != null)
        Host.EndEdit(edit.Split('=', 2)[0], edit.Split('=', 2)[1]);
    Print("Settings window (pause menu open):", Host.WindowLines());
    Menu.m_visible = false;
}

EngineHost.RunFrame();
EngineHost.RunFrame();
Print("Chest overlay:", Host.OverlayLines());

static void Print(string heading, List<string> lines)
{
    System.Console.WriteLine(heading);
    System.Console.WriteLine(lines.Count == 0 ? "  (nothing shown)" : "  " + string.Join("\n  ", lines));
}
