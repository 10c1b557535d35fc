// The host's part, played for the plug-in: BepInEx loads it; the game gives a font, the local player
// and a chest; the screen is read back from the plug-in's own widgets.
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public const string OverlayName = "ChestPreview_Overlay";
    public const string WindowName = "ChestPreview_ModSettings";

    // As BepInEx does: the class marked [BepInPlugin] is found in the plug-in's assembly and added
    // to a GameObject, which runs its Awake.
    public static BaseUnityPlugin LoadPlugin()
    {
        Type pluginType = Assembly.Load("ChestPreview").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
    }

    // The HUD, whose text uses the game's font, and the local player.
    public static Player StartGame()
    {
        GameObject hud = new GameObject("Hud");
        hud.AddComponent<Hud>();
        GameObject text = new GameObject("HudText", typeof(RectTransform));
        text.transform.SetParent(hud.transform, false);
        text.AddComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "Norse" };
        return Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }

    // A 6x4 chest built by 'builder' (null: built by nobody), filled in slot order, one stack per
    // "name:stack:weight:value[:quality]"; stacks of one name share their item data.
    public static Container CreateChest(IEnumerable<string> stacks, Player builder)
    {
        GameObject go = new GameObject("piece_chest", typeof(ZNetView), typeof(Piece));
        if (builder != null)
            go.GetComponent<Piece>().SetCreator(builder.GetPlayerID());
        go.SetActive(false);
        Container container = go.AddComponent<Container>();
        container.m_width = 6;
        container.m_height = 4;
        go.SetActive(true);

        List<ItemDrop.ItemData> items = container.GetInventory().GetAllItems();
        Dictionary<string, ItemDrop.ItemData.SharedData> shared = new Dictionary<string, ItemDrop.ItemData.SharedData>();
        foreach (string[] parts in stacks.Select(stack => stack.Split(':')))
        {
            if (!shared.TryGetValue(parts[0], out ItemDrop.ItemData.SharedData data))
            {
                shared[parts[0]] = data = new ItemDrop.ItemData.SharedData
                {
                    m_name = parts[0],
                    m_weight = float.Parse(parts[2], CultureInfo.InvariantCulture),
                    m_value = int.Parse(parts[3]),
                    m_icons = new[] { new Sprite { name = parts[0] } },
                };
            }
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_shared = data, m_stack = int.Parse(parts[1]), m_gridPos = new Vector2i(items.Count % container.m_width, items.Count / container.m_width) };
            if (parts.Length > 4)
            {
                item.m_quality = int.Parse(parts[4]);
                data.m_maxQuality = 4;
            }
            items.Add(item);
        }
        return container;
    }

    // The overlay as a screen shows it: the title, then each visible row, "[icon]" where its icon
    // shows. Empty while the overlay is hidden.
    public static List<string> OverlayLines()
    {
        List<string> lines = new List<string>();
        GameObject overlay = Find(OverlayName);
        TextMeshProUGUI[] texts = overlay?.GetComponentsInChildren<TextMeshProUGUI>() ?? new TextMeshProUGUI[0];
        if (texts.Length == 0)
            return lines;
        lines.Add(Visible(texts[0].text));
        foreach (LayoutElement row in overlay.GetComponentsInChildren<LayoutElement>())
            lines.Add((row.GetComponentsInChildren<Image>().Length > 0 ? "[icon] " : "       ") + Visible(row.GetComponentsInChildren<TextMeshProUGUI>()[0].text));
        return lines;
    }

    // The settings window as a screen shows it: the title, then "key = value" per row. Empty while
    // it is hidden.
    public static List<string> WindowLines()
    {
        List<string> lines = new List<string>();
        TextMeshProUGUI[] texts = Find(WindowName)?.GetComponentsInChildren<TextMeshProUGUI>() ?? new TextMeshProUGUI[0];
        for (int i = 0; i < texts.Length; i++)
            lines.Add(i == 0 ? texts[0].text : texts[i].text + " = " + texts[++i].text);
        return lines;
    }

    // As the player would: types the text into the row of 'key' and ends the edit.
    public static void EndEdit(string key, string text)
    {
        TMP_InputField field = Find(WindowName).GetComponentsInChildren<TMP_InputField>(true)
            .Single(f => f.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text == key);
        field.text = text;
        field.onEndEdit.Invoke(field.text);
    }

    public static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.name == name);

    // Rich-text tags are not shown.
    private static string Visible(string text) => Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty);
}
