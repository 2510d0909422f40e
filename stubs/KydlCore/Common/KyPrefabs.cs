// Replacement of the core library (KydlCore), written from the mod's calls: the prefab registry.
// Prefabs by name (the mods' own first, then the game's ZNetScene and ObjectDB); clones of vanilla
// prefabs kept dormant under an inactive holder; registration of the mods' prefabs with the game;
// callbacks for the moment the game's prefabs exist (ObjectDB.Awake / ZNetScene.Awake, patched by
// KydlCorePlugin), after which PrefabsRegistered is raised.
using System;
using System.Collections.Generic;
using KydlCore.Features.Items.Contracts;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KydlCore.Common
{
    public static class KyPrefabs
    {
        private static readonly Dictionary<string, GameObject> Added = new Dictionary<string, GameObject>();
        private static readonly List<Action> VanillaCallbacks = new List<Action>();
        private static GameObject _holder;
        private static ObjectDB _passDb;
        private static ZNetScene _passScene;

        /// <summary>Raised after each registration pass (the game's prefabs came up and the mods' were added).</summary>
        public static event Action PrefabsRegistered;

        /// <summary>A mod's prefab or the game's, by name; null when there is none (yet).</summary>
        public static GameObject Get(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            if (Added.TryGetValue(prefabName, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(prefabName);
            return found;
        }

        /// <summary>A prefab as an asset of type T (the GameObject itself or one of its components).</summary>
        public static T Asset<T>(string name) where T : Object
        {
            GameObject go = Get(name);
            if (go == null) return null;
            if (typeof(T) == typeof(GameObject)) return go as T;
            return go.GetComponent(typeof(T)) as T;
        }

        public static GameObject Clone(string newName, string sourceName)
        {
            GameObject source = Get(sourceName);
            if (source == null)
            {
                ModLog.Warn("KyPrefabs: cannot clone " + sourceName + " as " + newName + " - no such prefab");
                return null;
            }
            return Clone(newName, source);
        }

        /// <summary>A copy of the source under the inactive holder (so it stays dormant, as a prefab), named newName. Not registered until Add.</summary>
        public static GameObject Clone(string newName, GameObject source)
        {
            if (source == null || string.IsNullOrEmpty(newName)) return null;
            GameObject copy = Object.Instantiate(source, Holder.transform);
            copy.name = newName;
            return copy;
        }

        /// <summary>An empty dormant prefab; networked gives it a ZNetView.</summary>
        public static GameObject CreateEmpty(string name, bool networked)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var go = new GameObject(name);
            go.transform.SetParent(Holder.transform, false);
            if (networked) go.AddComponent<ZNetView>();
            return go;
        }

        /// <summary>Registers a made or cloned prefab: by name here, and with the game's ZNetScene (and ObjectDB when it carries an ItemDrop) once they exist.</summary>
        public static bool Add(GameObject prefab)
        {
            if (prefab == null) return false;
            Added[prefab.name] = prefab;
            Register(prefab);
            return true;
        }

        /// <summary>Runs the callback once the game's prefabs exist: now if they do, and again on each later registration pass.</summary>
        public static bool WhenVanillaAvailable(Action callback)
        {
            if (callback == null) return false;
            VanillaCallbacks.Add(callback);
            if (ObjectDB.instance == null || ZNetScene.instance == null) return false;
            if (ObjectDB.instance == _passDb && ZNetScene.instance == _passScene) Call(callback);
            else RunPass();
            return true;
        }

        /// <summary>The holder of dormant prefabs (inactive, kept across scenes).</summary>
        internal static GameObject Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("KydlCore_Prefabs");
                    _holder.SetActive(false);
                    Object.DontDestroyOnLoad(_holder);
                }
                return _holder;
            }
        }

        /// <summary>
        /// The registration pass, once ObjectDB and ZNetScene both exist (once per pair): the mods'
        /// prefabs go into them, the waiting callbacks run, the item listing adds its recipes and
        /// pieces, then PrefabsRegistered is raised.
        /// </summary>
        internal static void RunPass()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            if (db == null || scene == null || (db == _passDb && scene == _passScene)) return;
            _passDb = db;
            _passScene = scene;
            foreach (GameObject prefab in new List<GameObject>(Added.Values)) Register(prefab);
            foreach (Action callback in new List<Action>(VanillaCallbacks)) Call(callback);
            KyItems.RegisterAllInGame();
            ModLog.Info("KyPrefabs: vanilla prefabs available, " + Added.Count + " mod prefab(s) registered");
            if (PrefabsRegistered == null) return;
            foreach (Action handler in PrefabsRegistered.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { ModLog.Warn("KyPrefabs: a PrefabsRegistered handler failed: " + e); }
            }
        }

        private static void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { ModLog.Warn("KyPrefabs: a WhenVanillaAvailable callback failed: " + e); }
        }

        /// <summary>Puts the prefab into ZNetScene (by name hash) and, with an ItemDrop, into ObjectDB's items.</summary>
        internal static void Register(GameObject prefab)
        {
            if (prefab == null) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
            ObjectDB db = ObjectDB.instance;
            if (db != null && prefab.GetComponent<ItemDrop>() != null && !db.m_items.Contains(prefab))
            {
                db.m_items.Add(prefab);
                db.UpdateRegisters();
            }
        }
    }
}
