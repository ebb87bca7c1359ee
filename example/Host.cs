// The example host: the game's and the loader's part of a session, and no more. It lays out a game
// folder with BepInEx/config, loads the mod stand-ins and StutterFixes as plug-ins (each a component of
// the loader's manager object, so the engine runs its Awake), opens the main menu, enters a world with a
// local player, steps frames for a while and quits.
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Host
    {
        public static Canvas Gui;

        /// <summary>Lays out the game folder and loads the plug-ins, the other mods first.</summary>
        public static void Boot(string gameDir, bool withMods = true)
        {
            Application.dataPath = Path.Combine(gameDir, "valheim_Data");
            Directory.CreateDirectory(Application.dataPath);
            Chainloader.Initialize(gameDir);
            if (withMods) Chainloader.Start(Assembly.Load("Mods"));
            Chainloader.Start(typeof(StutterFixes.Plugin).Assembly);
        }

        /// <summary>The main menu scene: a canvas with the menu list of buttons; one frame runs its Start.</summary>
        public static FejdStartup OpenMainMenu(int buttons = 6)
        {
            Gui = GameObject.CreateUI("GuiRoot").gameObject.AddComponent<Canvas>();
            var list = GameObject.CreateUI("MenuList", Gui.transform);
            list.SetActive(false);
            list.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            for (int i = 0; i < buttons; i++)
            {
                var b = GameObject.CreateUI("Button" + i, list.transform);
                ((RectTransform)b.transform).sizeDelta = new Vector2(300, 40);
                b.transform.localPosition = new Vector3(0, -50 * i, 0);
                b.AddComponent<Image>();
                b.AddComponent<Button>();
            }
            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            menu.m_menuList = list;
            Engine.Step();
            return menu;
        }

        /// <summary>
        /// Leaves the menu and loads a world with its systems and a local player at the spot; load
        /// registers the world's prefabs with the scene before the player spawns.
        /// </summary>
        public static Player EnterWorld(Vector3 spawn = default, System.Action<ZNetScene> load = null)
        {
            if (FejdStartup.instance != null) Object.Destroy(FejdStartup.instance.gameObject);
            new ZDOMan(1001);
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Game>();
            var cam = new GameObject("GameCamera");
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();
            Gui = Gui != null ? Gui : GameObject.CreateUI("GuiRoot").gameObject.AddComponent<Canvas>();
            Gui.gameObject.AddComponent<Minimap>();
            Gui.gameObject.AddComponent<MessageHud>();
            Gui.gameObject.AddComponent<Hud>();
            var inv = GameObject.CreateUI("Inventory_screen", Gui.transform).AddComponent<InventoryGui>();
            inv.m_player = (RectTransform)GameObject.CreateUI("Player", inv.transform).transform;
            inv.m_container = (RectTransform)GameObject.CreateUI("Container", inv.transform).transform;

            GameObject tomb = AddPrefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
            tomb.GetComponent<Container>().m_width = 8;
            tomb.GetComponent<Container>().m_height = 4;
            GameObject playerPrefab = AddPrefab("Player", typeof(ZNetView), typeof(Player));
            load?.Invoke(ZNetScene.instance);
            ZoneSystem.instance.SetZoneLoaded(ZoneSystem.GetZone(spawn), true);
            Player player = Object.Instantiate(playerPrefab, spawn, Quaternion.identity).GetComponent<Player>();
            player.m_tombstone = tomb;
            Player.m_localPlayer = player;
            Engine.Step();
            return player;
        }

        /// <summary>Registers a prefab with the scene, as the game's prefab list holds it.</summary>
        public static GameObject AddPrefab(string name, params System.Type[] components)
        {
            GameObject p = GameObject.CreatePrefab(name);
            foreach (System.Type t in components) p.AddComponent(t);
            ZNetScene.instance.m_prefabs.Add(p);
            return p;
        }

        public static void Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "stutterfixes-example");
            Boot(dir);
            OpenMainMenu();
            Engine.Run(2f);
            EnterWorld();
            Engine.Run(30f);
            Application.Quit();
            System.Console.WriteLine("Config written to " + Path.Combine(Paths.ConfigPath, "stutterfixes.cfg"));
        }
    }
}
