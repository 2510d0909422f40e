// Replacement of the core library (KydlCore), written from the mod's calls: the item listing
// (KY-Items). Mods contribute their prefabs under their own ids; a contribution with RegisterInGame
// is also put into the game: the item prefab into ObjectDB and ZNetScene, a recipe
// "Recipe_<prefab>" into ObjectDB.m_recipes, and a Building piece into the hammer's PieceTable
// with its requirements and station.
using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace KydlCore.Features.Items.Contracts
{
    public enum KyKind { Material, Building, Attraction }

    public sealed class KyResource
    {
        public KyResource(string prefab, int amount) { Prefab = prefab; Amount = amount; }
        public string Prefab { get; }
        public int Amount { get; }
    }

    public sealed class KyRecipe
    {
        /// <summary>The station's prefab name, e.g. "piece_workbench"; empty for none.</summary>
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public int Amount { get; set; }
        public KyResource[] Resources { get; set; }
    }

    /// <summary>What a mod hands to KyItems.Contribute.</summary>
    public sealed class KyContribution
    {
        public string Id { get; set; }
        public string ModGuid { get; set; }
        public string DisplayName { get; set; }
        public GameObject Prefab { get; set; }
        public KyKind Kind { get; set; }
        public KyRecipe Recipe { get; set; }
        public bool RegisterInGame { get; set; }
        public string[] Tags { get; set; }
    }

    /// <summary>One listed item.</summary>
    public sealed class KyItemEntry
    {
        internal KyItemEntry(KyContribution c)
        {
            Id = c.Id;
            ModGuid = c.ModGuid;
            DisplayName = c.DisplayName;
            Prefab = c.Prefab;
            Kind = c.Kind;
            Recipe = c.Recipe;
            RegisterInGame = c.RegisterInGame;
            Tags = c.Tags ?? new string[0];
        }

        public string Id { get; }
        public string ModGuid { get; }
        public string DisplayName { get; }
        public GameObject Prefab { get; }
        public KyKind Kind { get; }
        public KyRecipe Recipe { get; }
        public bool RegisterInGame { get; }
        public string[] Tags { get; }
    }

    public sealed class KyContributionResult
    {
        internal KyContributionResult(bool accepted, string reason) { Accepted = accepted; Reason = reason; }
        public bool Accepted { get; }
        public string Reason { get; }
    }

    public static class KyItems
    {
        private static readonly Dictionary<string, KyItemEntry> Entries = new Dictionary<string, KyItemEntry>();
        private static readonly List<KyItemEntry> Ordered = new List<KyItemEntry>();

        /// <summary>The core's own build-menu category (after the game's own ones).</summary>
        public static Piece.PieceCategory Category => (Piece.PieceCategory)((int)Piece.PieceCategory.Max + 1);

        public static KyItemEntry FindById(string id) =>
            id != null && Entries.TryGetValue(id, out KyItemEntry e) ? e : null;

        public static KyContributionResult Contribute(KyContribution c)
        {
            if (c == null) return new KyContributionResult(false, "no contribution");
            if (string.IsNullOrEmpty(c.Id)) return new KyContributionResult(false, "no id");
            if (c.Prefab == null) return new KyContributionResult(false, "no prefab for " + c.Id);
            if (Entries.TryGetValue(c.Id, out KyItemEntry old))
                return new KyContributionResult(false, c.Id + " is listed already (by " + old.ModGuid + ")");
            var entry = new KyItemEntry(c);
            Entries[c.Id] = entry;
            Ordered.Add(entry);
            string reason = "listed as " + c.Kind;
            if (c.RegisterInGame) reason += ObjectDB.instance != null ? ", " + RegisterInGame(entry) : ", added to the game when it starts";
            ModLog.Verbose("KyItems: " + c.Id + " " + reason);
            return new KyContributionResult(true, reason);
        }

        /// <summary>Puts every RegisterInGame entry into the current game (again); requirements that were missing before are resolved now.</summary>
        internal static void RegisterAllInGame()
        {
            foreach (KyItemEntry e in Ordered)
                if (e.RegisterInGame && e.Prefab != null) RegisterInGame(e);
        }

        private static string RegisterInGame(KyItemEntry e)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return "no game yet";
            KyPrefabs.Register(e.Prefab);
            if (e.Kind == KyKind.Building) return AddPiece(e);
            if (e.Recipe == null) return "no recipe";
            ItemDrop item = e.Prefab.GetComponent<ItemDrop>();
            if (item == null) return "no recipe (not an item)";
            string name = "Recipe_" + e.Prefab.name;
            Recipe recipe = db.m_recipes.Find(r => r != null && r.name == name);
            if (recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = name;
                recipe.m_enabled = true;
                db.m_recipes.Add(recipe);
            }
            recipe.m_item = item;
            recipe.m_amount = Math.Max(1, e.Recipe.Amount);
            recipe.m_minStationLevel = e.Recipe.MinStationLevel;
            recipe.m_craftingStation = Station(e.Recipe.CraftingStation, e.Id);
            recipe.m_resources = Requirements(e.Recipe.Resources, out string missing);
            return "recipe " + name + (missing.Length > 0 ? " (waiting for " + missing + ")" : "");
        }

        private static string AddPiece(KyItemEntry e)
        {
            Piece piece = e.Prefab.GetComponent<Piece>();
            if (piece == null) return "not a piece";
            piece.m_resources = Requirements(e.Recipe != null ? e.Recipe.Resources : null, out string missing);
            piece.m_craftingStation = e.Recipe != null ? Station(e.Recipe.CraftingStation, e.Id) : null;
            GameObject hammer = KyPrefabs.Get("Hammer");
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                ModLog.Warn("KyItems: no hammer build table - " + e.Id + " is not in the build menu");
                return "no hammer";
            }
            if (!table.m_pieces.Contains(e.Prefab)) table.m_pieces.Add(e.Prefab);
            return "piece in the hammer's table" + (missing.Length > 0 ? " (waiting for " + missing + ")" : "");
        }

        private static CraftingStation Station(string name, string forId)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = KyPrefabs.Get(name);
            CraftingStation station = go != null ? go.GetComponent<CraftingStation>() : null;
            if (station == null) ModLog.Warn("KyItems: no crafting station " + name + " for " + forId);
            return station;
        }

        /// <summary>The requirements whose item exists now; the others are named in missing.</summary>
        private static Piece.Requirement[] Requirements(KyResource[] resources, out string missing)
        {
            var list = new List<Piece.Requirement>();
            var absent = new List<string>();
            foreach (KyResource r in resources ?? new KyResource[0])
            {
                if (r == null) continue;
                GameObject go = KyPrefabs.Get(r.Prefab);
                ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item == null) { absent.Add(r.Prefab); continue; }
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_recover = true });
            }
            missing = string.Join(", ", absent);
            return list.ToArray();
        }
    }
}
