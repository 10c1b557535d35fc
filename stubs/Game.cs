// Stand-in for the game's own classes (Valheim), not the game: what the plug-in reads, and what the
// host sets to play the game's part. No world, network, physics or game rules beyond what is here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public interface Hoverable
{
    string GetHoverName();
}

public class Humanoid : MonoBehaviour
{
    // What the player looks at: set by the host, as there is no physics to find it with.
    public GameObject m_hovering;

    public GameObject GetHoverObject() => m_hovering;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static long s_lastPlayerID;
    private readonly long m_playerID = ++s_lastPlayerID;

    public long GetPlayerID() => m_playerID;

    private void Update() => UpdateHover();

    // Runs every frame for every player; the game looks for the hovered object here, the stand-in
    // keeps the one the host set. Not inlined, so that patches on it hold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHover() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }
}

public class ZNetView : MonoBehaviour
{
    // There is no network: a view is valid while it exists.
    public bool IsValid() => this != null;
}

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    private long m_creator;

    public void SetCreator(long playerID) => m_creator = playerID;
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0;
}

public class Container : MonoBehaviour, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;

    // A private chest opens only for the player who built it.
    public bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || (m_piece != null && m_piece.GetCreator() == playerID);
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos;

        public Sprite GetIcon() => m_variant < m_shared.m_icons.Length ? m_shared.m_icons[m_variant] : null;

        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_value;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public int m_variants;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool m_visible;
    public TMP_Text m_containerName;
    public TMP_Text m_weight;
    public TMP_Text m_containerWeight;
    public TMP_Text m_playerName;

    private void Awake() => instance = this;
    public static bool IsVisible() => m_visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;
}

// The pause menu.
public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    private void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    private void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

// The game's text tables are not here: text is returned as given.
public class Localization
{
    public static Localization instance { get; } = new Localization();

    public string Localize(string text) => text;
}
