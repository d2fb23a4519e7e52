using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace PeldeBex.Skald.Example
{
    /// <summary>
    /// The game's part: a session (as a server or a client) with its prefabs, screens and local
    /// player, and the signs placed in it, as the stand-in game makes them. Frame runs one frame:
    /// the clock moves, then the player, the signs and the plug-in get their Update.
    /// </summary>
    public sealed class World : IDisposable
    {
        public const float FrameSeconds = 0.05f;
        /// <summary>The prefab of the sound that each spoken line plays (ModConfig's default).</summary>
        public const string VerseSound = "sfx_skald_verse";

        // What a sign is made of, for the prefab and for each sign placed.
        private static readonly Type[] SignParts = { typeof(ZNetView), typeof(Sign), typeof(TextMeshProUGUI), typeof(Collider) };

        private readonly List<GameObject> _objects = new List<GameObject>();
        private readonly List<GameObject> _updated = new List<GameObject>();

        public Player Player { get; private set; }
        public Sign Sign { get; private set; }

        /// <summary>A session with a local player at the origin, facing a [skald] sign 3 m ahead.</summary>
        public static World Start(bool server, string playerName)
        {
            var world = new World();
            // The word filter's list, as the game ships one.
            CensorShittyWords.m_blocked.Add("damn");
            GameObject main = world.Make("_GameMain", false);
            ZNetScene scene = main.AddComponent<ZNetScene>();
            scene.m_prefabs.Add(world.Prefab("sign", SignParts));
            scene.m_prefabs.Add(world.Prefab(VerseSound, typeof(ZSFX)));
            main.AddComponent<ZNet>();
            ZNet.m_openServer = server;
            main.SetActive(true);

            GameObject gui = world.Make("GUI", true, typeof(Canvas), typeof(EventSystem));
            world.Child(gui, "Chat", typeof(Chat));
            world.Child(gui, "MessageHud", typeof(MessageHud));
            world.Child(gui, "MusicMan", typeof(MusicMan));
            world.Child(gui, "TextViewer", typeof(TextViewer));
            Hud hud = world.Child(gui, "Hud", typeof(Hud)).GetComponent<Hud>();
            hud.m_selectItemEffect.m_effectPrefabs = new[] { world.Prefab("sfx_item_select", typeof(ZSFX)) };

            GameObject prompt = world.Make("TextInput", false);
            prompt.transform.SetParent(gui.transform, false);
            TextInput input = prompt.AddComponent<TextInput>();
            input.m_panel = world.Child(prompt, "panel", typeof(UnityEngine.UI.Image));
            input.m_topic = world.Child(input.m_panel, "topic", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            input.m_inputField = world.Child(input.m_panel, "field", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            prompt.SetActive(true);

            GameObject me = world.Make("player", false, typeof(ZNetView), typeof(Player));
            world.Player = me.GetComponent<Player>();
            world.Player.m_playerID = 1001;
            world.Player.m_name = playerName;
            me.SetActive(true);
            world.Player.SetLocalPlayer();
            world._updated.Add(me);

            world.Sign = world.PlaceSign(new Vector3(0f, 0f, 3f), "[skald]");
            return world;
        }

        /// <summary>A sign made from the sign prefab, its text set as a player writes it.</summary>
        public Sign PlaceSign(Vector3 at, string text)
        {
            GameObject go = Make("sign", false, SignParts);
            go.transform.position = at;
            Collider board = go.GetComponent<Collider>();
            board.center = new Vector3(0f, 1.5f, 0f);
            board.size = new Vector3(1f, 0.6f, 0.1f);
            Sign sign = go.GetComponent<Sign>();
            sign.m_textWidget = go.GetComponent<TextMeshProUGUI>();
            go.SetActive(true);
            sign.SetText(text);
            _updated.Add(go);
            return sign;
        }

        /// <summary>A wall: a box that blocks the line of sight.</summary>
        public GameObject PlaceWall(Vector3 at, Vector3 size)
        {
            GameObject go = Make("wall", true, typeof(Collider));
            go.transform.position = at;
            go.GetComponent<Collider>().size = size;
            return go;
        }

        /// <summary>A ward made by another player, around a place.</summary>
        public PrivateArea PlaceWard(Vector3 at, long creator)
        {
            GameObject go = Make("guard_stone", false, typeof(Piece), typeof(PrivateArea));
            go.transform.position = at;
            go.GetComponent<Piece>().m_creator = creator;
            go.SetActive(true);
            return go.GetComponent<PrivateArea>();
        }

        /// <summary>On a server: another machine joins with its player, whose ZDO that machine owns.</summary>
        public Player Join(long uid, string name, Vector3 at)
        {
            ZNet.instance.OnNewConnection(new ZNetPeer(uid, false));
            GameObject go = Make("player", false, typeof(ZNetView), typeof(Player));
            go.transform.position = at;
            Player player = go.GetComponent<Player>();
            player.m_playerID = uid + 1;
            player.m_name = name;
            go.SetActive(true);
            player.m_nview.GetZDO().SetOwner(uid);
            return player;
        }

        /// <summary>On a client: the connection to the server, whose peer id is uid.</summary>
        public ZNetPeer ConnectServer(long uid)
        {
            var server = new ZNetPeer(uid, true);
            ZNet.instance.OnNewConnection(server);
            return server;
        }

        /// <summary>A key goes down for one frame.</summary>
        public void Press(KeyCode key)
        {
            ZInput.m_keysDown.Add(key);
            Frame();
        }

        public void Frame(float seconds = FrameSeconds)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            foreach (GameObject go in _updated.ToArray()) if (go != null) go.SendMessage("Update");
            if (PluginHost.Manager != null) PluginHost.Manager.SendMessage("Update");
            ZInput.m_keysDown.Clear();
        }

        /// <summary>Runs frames for that many seconds.</summary>
        public void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameSeconds) Frame();
        }

        /// <summary>The session ends and its objects go; the screens and keys are as at a new start.</summary>
        public void Dispose()
        {
            for (int i = _objects.Count - 1; i >= 0; i--) Object.Destroy(_objects[i]);
            Console.m_visible = Menu.m_visible = InventoryGui.m_visible = StoreGui.m_visible = Minimap.m_open = false;
            CensorShittyWords.m_blocked.Clear();
            CensorShittyWords.m_filterSigns = true;
            ZInput.m_keysDown.Clear();
            ZInput.m_keysHeld.Clear();
        }

        private GameObject Make(string name, bool active, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(active);
            foreach (Type t in components) go.AddComponent(t);
            _objects.Add(go);
            return go;
        }

        // A prefab stays inactive, so its components never wake.
        private GameObject Prefab(string name, params Type[] components) { return Make(name, false, components); }

        private GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }
    }
}
