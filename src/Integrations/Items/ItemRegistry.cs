/*
 * Builds the mod's items, pieces and deposits by cloning vanilla prefabs, and then switches each
 * feature's recipes and pieces on or off. Register queues specs per feature id and hooks CreateAll
 * to KyPrefabs.WhenVanillaAvailable the first time it is called. CreateAll clones every item first
 * and then every piece and deposit, collecting recipe ids and Piece references into each feature's
 * FeatureSet, and finally calls SetEnabled with each feature's synced toggle. SetEnabled and
 * RefreshKeyed later recompute a recipe's state from its feature toggle and its optional world
 * key. They find recipes by name in the current ObjectDB, through a cache that is emptied whenever
 * ObjectDB.instance changes.
 */
using System;
using System.Collections.Generic;
using GunPowdered.Configuration;
using GunPowdered.Core;
using GunPowdered.Features.Cannon.Infrastructure;
using GunPowdered.Features.Dynamite.Infrastructure;
using GunPowdered.Features.ExplosiveArrows.Infrastructure;
using GunPowdered.Features.Gunpowder.Infrastructure;
using GunPowdered.Features.Grenades.Infrastructure;
using GunPowdered.Features.MobileCannon.Infrastructure;
using GunPowdered.Features.Musket.Infrastructure;
using GunPowdered.Features.Saltpeter.Infrastructure;
using GunPowdered.Features.Water.Infrastructure;
using GunPowdered.Integrations.KyRegistry;
using GunPowdered.Integrations.Valheim;
using KydlCore.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GunPowdered.Integrations.Items
{
	/// <summary>
	/// Puts the item specs into the game. Queued before the prefabs are up, so everything
	/// waits for <see cref="KyPrefabs.WhenVanillaAvailable"/> and is built off the vanilla
	/// prefabs.
	///
	/// A recipe and the pieces of the same feature always turn on and off together
	/// (<see cref="SetEnabled"/>): a feature that is off has neither in the game.
	/// </summary>
	internal static class ItemRegistry
	{
		/// <summary>
		/// Feature id -&gt; the specs queued for it and, once built, its recipe ids and Piece
		/// components. Every other member reads its feature list from here.
		/// </summary>
		private static readonly Dictionary<string, ItemRegistry.FeatureSet> Sets =
			new Dictionary<string, ItemRegistry.FeatureSet>();

		// Recipe id -> the world key the recipe needs on top of its feature toggle.
		// A recipe is only present when both are true.
		private static readonly Dictionary<string, string> Keyed =
			new Dictionary<string, string>();

		/// <summary>
		/// Makes sure CreateAll is handed to KyPrefabs.WhenVanillaAvailable only once, however many
		/// features register.
		/// </summary>
		private static bool _hooked;
		/// <summary>
		/// Set at the start of CreateAll, so its body runs once. Specs registered after that are
		/// still queued, but CreateAll never builds them.
		/// </summary>
		private static bool _created;

		// recipe id -> Recipe, in the ObjectDB it was found in. Cleared when the database
		// changes; otherwise a look-up is a hash hit instead of a walk over every recipe.
		private static readonly Dictionary<string, Recipe> RecipeCache =
			new Dictionary<string, Recipe>();
		/// <summary>
		/// The ObjectDB the cache was filled from. A different instance reference empties
		/// RecipeCache before the next look-up.
		/// </summary>
		private static ObjectDB _recipeDb;

		/// <summary>
		/// Queue specs for a feature. <paramref name="featureId"/> is the feature id
		/// ("guano", "saltpeter", ...).
		/// </summary>
		internal static bool Register(string featureId, params ItemSpec[] specs)
		{
			ItemRegistry.FeatureSet featureSet;
			// A feature id seen for the first time gets an empty set. Calling Register again with
			// the same id appends to that set instead of replacing it.
			if (!ItemRegistry.Sets.TryGetValue(featureId, out featureSet))
			{
				featureSet = new ItemRegistry.FeatureSet();
				ItemRegistry.Sets[featureId] = featureSet;
			}
			featureSet.Specs.AddRange(specs);

			if (!ItemRegistry._hooked)
			{
				KyPrefabs.WhenVanillaAvailable(new Action(ItemRegistry.CreateAll));
				ItemRegistry._hooked = true;
			}
			ModLog.Verbose("ItemRegistry: " + featureId + " queued " + specs.Length +
				" entr" + (specs.Length == 1 ? "y" : "ies"));
			return featureSet.Specs.Count >= specs.Length;
		}

		internal static bool SetEnabled(string featureId, bool on)
		{
			ItemRegistry.FeatureSet featureSet;
			if (!ItemRegistry.Sets.TryGetValue(featureId, out featureSet))
			{
				bool missing = featureSet == null;
				if (RuleLog.IsOn())
					ModLog.Verbose(string.Format("FeatureSet.SetEnabled: returns {0} because !Sets.TryGetValue(featureId, out set) (line 60)", missing));
				return missing;
			}

			// RecipeIds is only filled by CreateItem, so before CreateAll has run this loop and
			// the piece loop below have nothing to change.
			foreach (string rid in featureSet.RecipeIds)
			{
				Recipe recipe = ItemRegistry.RecipeOf(rid);
				// A recipe that cannot be found in ObjectDB is skipped, not created. The feature
				// flag still has to pass RecipeGate together with the recipe's world key, if it
				// has one.
				if (recipe != null)
					recipe.m_enabled = RecipeGate.IsOn(on, ItemRegistry.KeyOf(rid),
						new Func<string, bool>(ItemRegistry.HasKey));
			}
			// Pieces take the feature flag directly; they have no world-key gate.
			foreach (Piece piece in featureSet.Pieces)
				piece.m_enabled = on;

			// Checks the result by reading every flag back. A recipe that is still missing counts
			// as correct, so this is false only if a found recipe or a piece holds a different
			// value than the one just applied.
			bool stateOk = featureSet.RecipeIds.TrueForAll(new Predicate<string>(id =>
			{
				Recipe recipe = RecipeOf(id);
				return recipe == null || recipe.m_enabled ==
					RecipeGate.IsOn(on, KeyOf(id), new Func<string, bool>(HasKey));
			})) && featureSet.Pieces.TrueForAll(new Predicate<Piece>(p => p.m_enabled == on));
			ModLog.Verbose("ItemRegistry: " + featureId + " recipes and pieces " +
				(on ? "on" : "off") + ", state ok " + stateOk);
			return stateOk;
		}

		/// <summary>
		/// Re-reads every keyed recipe against its world key and re-applies it. Returns how
		/// many keyed recipes are effectively on.
		/// </summary>
		internal static int RefreshKeyed()
		{
			// Counts only keyed recipes that end up on. Example: a feature that is on has two
			// keyed recipes and one unkeyed recipe, and only one of the two keys is set in the
			// world, so the count is 1.
			int onCount = 0;
			foreach (KeyValuePair<string, ItemRegistry.FeatureSet> rec in ItemRegistry.Sets)
			{
				// The feature toggle is read again on every refresh, so a toggle change is picked
				// up here as well as a world key change.
				bool featureOn = ItemRegistry.IsOn(rec.Key);
				foreach (string rid in rec.Value.RecipeIds)
				{
					Recipe recipe = ItemRegistry.RecipeOf(rid);
					if (recipe != null)
					{
						string key = ItemRegistry.KeyOf(rid);
						bool recipeOn = RecipeGate.IsOn(featureOn, key,
							new Func<string, bool>(ItemRegistry.HasKey));
						// The flag is written, and logged, only when it actually changes. Unkeyed
						// recipes are re-applied too but never logged here.
						if (recipe.m_enabled != recipeOn)
						{
							recipe.m_enabled = recipeOn;
							if (key != null)
								ModLog.Info("ItemRegistry: recipe " + rid + " now " +
									(recipeOn ? "on" : "off") + " (world key " + key + " " +
									ItemRegistry.HasKey(key) + ")");
						}
						if (recipeOn && key != null)
							onCount++;
					}
					else if (RuleLog.Due("FeatureSet.RefreshKeyed:77", 2d))
					{
						ModLog.Every("FeatureSet.RefreshKeyed:77", 2d,
							"FeatureSet.RefreshKeyed: skips to the next item (continue) because the recipe of " + rid + " is not in ObjectDB (line 77)");
					}
				}
			}
			if (RuleLog.Due("FeatureSet.RefreshKeyed:86", 2d))
				ModLog.Every("FeatureSet.RefreshKeyed:92", 2d,
					string.Format("FeatureSet.RefreshKeyed: returns {0} (line 92)", onCount));
			return onCount;
		}

		/// <summary>
		/// Returns null for a recipe with no world key. SetEnabled and RefreshKeyed pass that null
		/// straight on to RecipeGate.
		/// </summary>
		private static string KeyOf(string id)
		{
			if (RuleLog.IsOn())
				ModLog.Verbose("FeatureSet.KeyOf(id=" + RuleLog.Shown(id) + ")");
			string key;
			if (ItemRegistry.Keyed.TryGetValue(id, out key))
			{
				if (RuleLog.IsOn())
					ModLog.Verbose("FeatureSet.KeyOf: returns " + key + " because the recipe waits for a world key (line 99)");
				return key;
			}
			if (RuleLog.IsOn())
				ModLog.Verbose("FeatureSet.KeyOf: returns null (line 100)");
			return null;
		}

		// Cached: a miss is looked up again the next time; every hit then is a hash look-up
		// instead of a walk over the whole recipe list.
		private static Recipe RecipeOf(string id)
		{
			// With no ObjectDB, for example before the game database exists, every look-up returns
			// null and the callers skip the recipe.
			ObjectDB instance = ObjectDB.instance;
			if (instance == null)
			{
				if (RuleLog.Due("ItemRegistry.RecipeOf:nodb", 2d))
					ModLog.Every("ItemRegistry.RecipeOf:nodb", 2d,
						"ItemRegistry.RecipeOf(" + id + "): returns null (no ObjectDB)");
				return null;
			}
			// Compares references, so a new ObjectDB never serves Recipe objects cached from the
			// old one.
			if (!object.ReferenceEquals(instance, ItemRegistry._recipeDb))
			{
				RecipeCache.Clear();
				_recipeDb = instance;
			}
			Recipe recipe1;
			// A null entry in the cache falls through to the linear search as well.
			if (RecipeCache.TryGetValue(id, out recipe1) && recipe1 != null)
			{
				Recipe recipe2 = recipe1;
				if (RuleLog.Due("FeatureSet.RecipeOf:110", 2d))
					ModLog.Every("FeatureSet.RecipeOf:110", 2d,
						string.Format("FeatureSet.RecipeOf: returns {0} because it is cached (line 110)", recipe2));
				return recipe2;
			}
			// Recipes are matched by object name. For id "GP_Musket" the search looks for
			// "Recipe_GP_Musket". A miss is not cached, so a recipe added later is still found.
			string name = "Recipe_" + id;
			foreach (Recipe recipe2 in instance.m_recipes)
			{
				if (recipe2 != null && ((Object)recipe2).name == name)
				{
					RecipeCache[id] = recipe2;
					Recipe recipe3 = recipe2;
					if (RuleLog.Due("FeatureSet.RecipeOf:113", 2d))
						ModLog.Every("FeatureSet.RecipeOf:113", 2d,
							string.Format("FeatureSet.RecipeOf: returns {0} because the name matches (line 113)", recipe3));
					return recipe3;
				}
			}
			if (RuleLog.Due("ItemRegistry.RecipeOf:none", 2d))
				ModLog.Every("ItemRegistry.RecipeOf:none", 2d,
					"ItemRegistry.RecipeOf(" + id + "): returns null (not in ObjectDB yet)");
			return null;
		}

		private static bool HasKey(string key)
		{
			// With no ZoneSystem instance every key reads as absent, so a keyed recipe is off
			// until a world is loaded.
			return ZoneSystem.instance != (Object)null &&
				ZoneSystem.instance.GetGlobalKey(key);
		}

		/// <summary>Clones the prefabs and recipes. Runs once.</summary>
		private static void CreateAll()
		{
			if (ItemRegistry._created)
			{
				ModLog.Verbose("ItemRegistry.CreateAll: the prefabs exist already - returns");
				return;
			}
			// The flag is set before any cloning starts, so even a CreateAll that throws partway
			// is not run a second time.
			ItemRegistry._created = true;

			// 1) Items first, then pieces and deposits.
			foreach (KeyValuePair<string, ItemRegistry.FeatureSet> rec in ItemRegistry.Sets)
			{
				// Each feature has its own try block, so an exception while building one feature's
				// items does not stop the other features.
				try
				{
					foreach (ItemSpec s in rec.Value.Specs)
					{
						if (s.Kind == ItemKind.Item || s.Kind == ItemKind.Material || s.Kind == ItemKind.Tool || s.Kind == ItemKind.Weapon)
							ItemRegistry.CreateItem(s, rec.Value);
					}
				}
				catch (Exception ex)
				{
					ModLog.Warn("ItemRegistry: creating the items of " + rec.Key + " failed (" + ex.GetType().Name + "): " + ex.Message + "\n" + ex.StackTrace);
				}
			}
			// Runs only after every feature's items exist. CreateDeposit fetches its drop item
			// with KyPrefabs.Get, for example "GP_BatGuano", which CreateItem has already cloned
			// and added.
			foreach (KeyValuePair<string, ItemRegistry.FeatureSet> rec in ItemRegistry.Sets)
			{
				try
				{
					foreach (ItemSpec s in rec.Value.Specs)
					{
						if (s.Kind == ItemKind.Piece)
							ItemRegistry.CreatePiece(s, rec.Value);
					}
					foreach (ItemSpec s in rec.Value.Specs)
					{
						if (s.Kind == ItemKind.Deposit)
							ItemRegistry.CreateDeposit(s);
					}
					// Only reached when none of this feature's pieces or deposits threw an
					// exception.
					rec.Value.Created = true;
				}
				catch (Exception ex)
				{
					ModLog.Warn("ItemRegistry: creating the pieces of " + rec.Key + " failed (" + ex.GetType().Name + "): " + ex.Message + "\n" + ex.StackTrace);
				}
			}

			// CreatePiece leaves every piece enabled, so this pass is what takes pieces, and
			// recipes, out of the game for features whose toggle is off.
			foreach (KeyValuePair<string, ItemRegistry.FeatureSet> rec in ItemRegistry.Sets)
				ItemRegistry.SetEnabled(rec.Key, ItemRegistry.IsOn(rec.Key));

			// The game's DB is complete now; hand the data to KY-Items.
			KyItemsContributions.Start();
		}

		/// <summary>Which feature a spec set belongs to.</summary>
		private static string FeatureOf(ItemRegistry.FeatureSet set)
		{
			if (RuleLog.IsOn())
				ModLog.Verbose("FeatureSet.FeatureOf(set=" + RuleLog.Shown(set) + ")");
			foreach (KeyValuePair<string, ItemRegistry.FeatureSet> kv in ItemRegistry.Sets)
				if (object.ReferenceEquals(kv.Value, set))
					return kv.Key;
			if (RuleLog.IsOn())
				ModLog.Verbose("FeatureSet.FeatureOf: returns null (line 150)");
			return null;
		}

		/// <summary>The synced feature toggle for a feature id.</summary>
		private static bool IsOn(string featureId)
		{
			if (RuleLog.Due("FeatureSet.IsOn", 2d))
				ModLog.Every("FeatureSet.IsOn", 2d, "FeatureSet.IsOn(featureId=" + RuleLog.Shown(featureId) + ")");
			// Any feature id not listed here is treated as off.
			switch (featureId)
			{
				case "guano":
					bool guanoOn = ModSettings.FeatureOn(ModSettings.EnableGuano);
					if (RuleLog.Due("FeatureSet.IsOn:137", 2d))
						ModLog.Every("FeatureSet.IsOn:159", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 159)", guanoOn));
					return guanoOn;
				case "water":
					bool waterOn = ModSettings.FeatureOn(ModSettings.EnableWater);
					if (RuleLog.Due("FeatureSet.IsOn:138", 2d))
						ModLog.Every("FeatureSet.IsOn:160", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 160)", waterOn));
					return waterOn;
				case "saltpeter":
					bool saltpeterOn = ModSettings.FeatureOn(ModSettings.EnableSaltpeter);
					if (RuleLog.Due("FeatureSet.IsOn:139", 2d))
						ModLog.Every("FeatureSet.IsOn:161", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 161)", saltpeterOn));
					return saltpeterOn;
				case "sulfur":
					bool sulfurOn = ModSettings.FeatureOn(ModSettings.EnableSulfur);
					if (RuleLog.Due("FeatureSet.IsOn:140", 2d))
						ModLog.Every("FeatureSet.IsOn:162", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 162)", sulfurOn));
					return sulfurOn;
				case "gunpowder":
					bool gunpowderOn = ModSettings.FeatureOn(ModSettings.EnableGunpowder);
					if (RuleLog.Due("FeatureSet.IsOn:141", 2d))
						ModLog.Every("FeatureSet.IsOn:163", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 163)", gunpowderOn));
					return gunpowderOn;
				case "grenades":
					bool grenadesOn = ModSettings.FeatureOn(ModSettings.EnableGrenades);
					if (RuleLog.Due("FeatureSet.IsOn:142", 2d))
						ModLog.Every("FeatureSet.IsOn:164", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 164)", grenadesOn));
					return grenadesOn;
				case "cannon":
					bool cannonOn = ModSettings.FeatureOn(ModSettings.EnableCannon);
					if (RuleLog.Due("FeatureSet.IsOn:143", 2d))
						ModLog.Every("FeatureSet.IsOn:165", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 165)", cannonOn));
					return cannonOn;
				case "musket":
					bool musketOn = ModSettings.FeatureOn(ModSettings.EnableMusket);
					if (RuleLog.Due("FeatureSet.IsOn:144", 2d))
						ModLog.Every("FeatureSet.IsOn:166", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 166)", musketOn));
					return musketOn;
				case "arrows":
					bool arrowsOn = ModSettings.FeatureOn(ModSettings.EnableExplosiveArrows);
					if (RuleLog.Due("FeatureSet.IsOn:145", 2d))
						ModLog.Every("FeatureSet.IsOn:167", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 167)", arrowsOn));
					return arrowsOn;
				case "dynamite":
					bool dynamiteOn = ModSettings.FeatureOn(ModSettings.EnableDynamite);
					if (RuleLog.Due("FeatureSet.IsOn:146", 2d))
						ModLog.Every("FeatureSet.IsOn:168", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 168)", dynamiteOn));
					return dynamiteOn;
				// The mobile cannon has no toggle of its own; it follows the cannon setting.
				case "mobilecannon":
					bool mobileCannonOn = ModSettings.FeatureOn(ModSettings.EnableCannon);
					if (RuleLog.Due("FeatureSet.IsOn:147", 2d))
						ModLog.Every("FeatureSet.IsOn:169", 2d,
							string.Format("FeatureSet.IsOn: returns {0} (line 169)", mobileCannonOn));
					return mobileCannonOn;
				default:
					if (RuleLog.Due("FeatureSet.IsOn:148", 2d))
						ModLog.Every("FeatureSet.IsOn:170", 2d,
							"FeatureSet.IsOn: returns false (line 170)");
					return false;
			}
		}

		private static void CreateItem(ItemSpec s, ItemRegistry.FeatureSet set)
		{
			// Nothing is added or configured when the clone fails or the clone has no ItemDrop;
			// only a warning is logged.
			GameObject gameObject = KyPrefabs.Clone(s.Id, s.CloneOf);
			ItemDrop itemDrop = (Object)gameObject != (Object)null ? gameObject.GetComponent<ItemDrop>() : null;
			if ((Object)itemDrop == (Object)null)
			{
				ModLog.Warn("ItemRegistry: item " + s.Id + " not made - could not clone " + s.CloneOf + " (prefab " + ((Object)gameObject != (Object)null).ToString() + ")");
			}
			else
			{
				KyPrefabs.Add(gameObject);
				ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
				shared.m_name = s.Name;
				shared.m_description = s.Description;
				shared.m_weight = s.Weight;
				// Points the drop prefab at the clone itself, so dropped items spawn as this item
				// and not as the prefab it was cloned from.
				itemDrop.m_itemData.m_dropPrefab = gameObject;
				shared.m_maxStackSize = s.Stack;
				BundleVisuals.Apply(s.Id, gameObject);
				Sprite sprite = BundleVisuals.Icon(s.Id);
				// Without a bundle icon the clone keeps the icons of the prefab it was copied
				// from.
				if ((Object)sprite != (Object)null)
					shared.m_icons = new Sprite[]
					{
						sprite
					};
				// Only specs with a recipe are tracked for SetEnabled. A world key is stored for
				// them only when the spec names one.
				if (s.HasRecipe)
				{
					set.RecipeIds.Add(s.Id);
					if (s.RequiredGlobalKey != null)
						ItemRegistry.Keyed[s.Id] = s.RequiredGlobalKey;
				}
				// Items that need more than the shared data get their own setup here, chosen by
				// exact prefab id.
				if (s.Id == "GP_SpikedGrenade")
					GrenadeSetup.Configure(gameObject);
				if (s.Id == "GP_CannonBall" || s.Id == "GP_FlametalCannonBall")
					CannonSetup.ConfigureBall(gameObject);
				if (s.Id == "GP_Musket")
					MusketSetup.Configure(gameObject);
				if (s.Id == "GP_Dynamite")
					DynamiteSetup.Configure(gameObject);
				if (s.Id == "GP_DeepNorthPack")
					DynamiteSetup.ConfigurePack(gameObject);
				if (s.Id == "GP_ExplosiveArrow")
					ExplosiveArrowSetup.Configure(gameObject);
				ItemGroundModel.AddIfBoth(gameObject);
				if (!KyItemsContributions.Contribute(s, gameObject, true))
				{
					ModLog.Warn("ItemRegistry: KY-Items refused item " + s.Id);
				}
				else
				{
					ModLog.Verbose("ItemRegistry: item " + s.Id + " cloned from " + s.CloneOf + ", stack " + s.Stack.ToString() + ", recipe " + s.HasRecipe.ToString() + " at station level " + s.StationLevel.ToString());
				}
			}
		}

		private static void CreatePiece(ItemSpec s, ItemRegistry.FeatureSet set)
		{
			// Like CreateItem, this gives up with a warning when the clone fails or has no Piece
			// component.
			GameObject gameObject = KyPrefabs.Clone(s.Id, s.CloneOf);
			Piece piece = (Object)gameObject != (Object)null ? gameObject.GetComponent<Piece>() : null;
			if ((Object)piece == (Object)null)
			{
				ModLog.Warn("ItemRegistry: piece " + s.Id + " not made - could not clone " + s.CloneOf + " (prefab " + ((Object)gameObject != (Object)null).ToString() + ")");
			}
			else
			{
				KyPrefabs.Add(gameObject);
				piece.m_name = s.Name;
				piece.m_description = s.Description;
				// Starts enabled; the SetEnabled pass at the end of CreateAll turns it off when
				// its feature is off.
				piece.m_enabled = true;
				// Cloned crafting stations are renamed as well, so they show the spec's name.
				// AddBehaviour runs after this and may remove the station.
				CraftingStation component = gameObject.GetComponent<CraftingStation>();
				if ((Object)component != (Object)null)
					component.m_name = s.Name;

				ItemRegistry.AddBehaviour(s, gameObject);

				BundleVisuals.Apply(s.Id, gameObject);
				if (s.Id == "GP_CannonStock")
					CannonSetup.ConfigureStock(gameObject);
				if (s.Id == "GP_MobileCannon")
					MobileCannonSetup.Configure(gameObject);
				// The vat, the mill and every extension that StationOf maps to one of them get
				// snap points.
				if (s.Id == "GP_LeachingVat" || s.Id == "GP_PowderMill" || ItemRegistry.StationOf(s.Id) != null)
					StationSnapPoints.Configure(gameObject);

				Sprite sprite = BundleVisuals.Icon(s.Id);
				if ((Object)sprite != (Object)null)
					piece.m_icon = sprite;

				// A piece KY-Items refuses is still added as a prefab, but it is left out of
				// set.Pieces, so SetEnabled never toggles it.
				if (!KyItemsContributions.Contribute(s, gameObject, true))
				{
					ModLog.Warn("ItemRegistry: KY-Items refused piece " + s.Id);
				}
				else
				{
					set.Pieces.Add(piece);
					ModLog.Verbose("ItemRegistry: piece " + s.Id + " cloned from " + s.CloneOf);
				}
			}
		}

		/// <summary>Gives a built piece the component it is made for.</summary>
		private static void AddBehaviour(ItemSpec s, GameObject prefab)
		{
			// DestroyImmediate removes each inherited component at once, so the prefab no longer
			// has it when the new behaviour component is added right after.
			if (s.Id == "GP_LeachingVat")
			{
				Container fromVat = prefab.GetComponent<Container>();
				if ((Object)fromVat != (Object)null)
					Object.DestroyImmediate((Object)fromVat);
				prefab.AddComponent<LeachingVat>();
			}
			else if (s.Id == "GP_PowderMill")
			{
				// The cloned workbench's crafting station is removed: the mill is automatic.
				CraftingStation workbench = prefab.GetComponent<CraftingStation>();
				if ((Object)workbench != (Object)null)
					Object.DestroyImmediate((Object)workbench);
				prefab.AddComponent<PowderMill>();
				prefab.AddComponent<PowderMillSpin>();
				ModLog.Verbose("ItemRegistry: Powder Mill is automatic (crafting station " +
					((Object)workbench != (Object)null ? "removed" : "was missing") + ")");
			}
			else if (s.Id == "GP_CannonStock" || s.Id == "GP_MobileCannon")
			{
				Container container = prefab.GetComponent<Container>();
				if ((Object)container != (Object)null)
					Object.DestroyImmediate((Object)container);
			}
			else
			{
				// Any piece not handled above is checked against the extension lists. A match
				// becomes a BatchStationExtension tied to the vat or the mill, storing its own id
				// as Kind.
				string station = ItemRegistry.StationOf(s.Id);
				if (station != null)
				{
					Container container = prefab.GetComponent<Container>();
					if ((Object)container != (Object)null)
						Object.DestroyImmediate((Object)container);
					BatchStationExtension extension = prefab.AddComponent<BatchStationExtension>();
					extension.Station = station;
					extension.Kind = s.Id;
					if (s.Id == "GP_FlametalHeater" || s.Id == "GP_MillOven")
						prefab.AddComponent<ExtensionFire>();
					ModLog.Verbose("ItemRegistry: " + s.Id + " is an extension of " + extension.Station);
				}
				else if (s.Id == "GP_RainBarrel")
				{
					Container container = prefab.GetComponent<Container>();
					if ((Object)container != (Object)null)
						Object.DestroyImmediate((Object)container);
					prefab.AddComponent<RainBarrel>();
				}
			}
		}

		/// <summary>The station (ObjectDB id) a pot/mill extension adds a process to, or null.</summary>
		private static string StationOf(string id)
		{
			// Leaching extensions are searched before mill extensions, so an id listed in both
			// maps to the vat.
			foreach (ItemSpec spec in ItemCatalog.LeachingExtensions)
				if (spec.Id == id)
				{
					if (RuleLog.Due("ItemRegistry.StationOf:vat", 2d))
						ModLog.Every("ItemRegistry.StationOf:vat", 2d,
							"ItemRegistry.StationOf(" + id + "): returns the Leaching Station");
					return "GP_LeachingVat";
				}
			foreach (ItemSpec spec in ItemCatalog.MillExtensions)
				if (spec.Id == id)
				{
					if (RuleLog.Due("ItemRegistry.StationOf:mill", 2d))
						ModLog.Every("ItemRegistry.StationOf:mill", 2d,
							"ItemRegistry.StationOf(" + id + "): returns the Powder Mill");
					return "GP_PowderMill";
				}
			if (RuleLog.Due("ItemRegistry.StationOf:none", 2d))
				ModLog.Every("ItemRegistry.StationOf:none", 2d,
					"ItemRegistry.StationOf(" + id + "): returns null");
			return null;
		}

		private static void CreateDeposit(ItemSpec s)
		{
			// Deposits are prefab clones; only a failed clone is reported, since nothing here
			// requires a particular component on them.
			GameObject gameObject = KyPrefabs.Clone(s.Id, s.CloneOf);
			if ((Object)gameObject == (Object)null)
			{
				ModLog.Warn("ItemRegistry: could not clone " + s.CloneOf + " for " + s.Id);
			}
			else
			{
				// Both components are removed before the Pickable is set up, so the deposit is
				// harvested by picking and not by breaking it.
				Destructible component = gameObject.GetComponent<Destructible>();
				if ((Object)component != (Object)null)
					Object.DestroyImmediate((Object)component);
				DropOnDestroyed component2 = gameObject.GetComponent<DropOnDestroyed>();
				if ((Object)component2 != (Object)null)
					Object.DestroyImmediate((Object)component2);
				Pickable pickable = gameObject.GetComponent<Pickable>();
				Transform transform;
				if ((Object)pickable != (Object)null)
				{
					// The guano deposit yields the mod's "GP_BatGuano"; every other deposit yields
					// "SulfurStone". If that prefab is not found, the Pickable keeps the item of
					// the prefab it was cloned from.
					GameObject despawnWhenPicked = KyPrefabs.Get(s.Id == "GP_GuanoDeposit" ? "GP_BatGuano" : "SulfurStone");
					if ((Object)despawnWhenPicked != (Object)null)
						pickable.m_itemPrefab = despawnWhenPicked;
					pickable.m_amount = 1;
					pickable.m_overrideName = s.Name;
					// The old extra drops are counted only for the log line before they are
					// replaced by an empty table.
					int n = pickable.m_extraDrops != null && pickable.m_extraDrops.m_drops != null ? pickable.m_extraDrops.m_drops.Count : 0;
					pickable.m_extraDrops = new DropTable();
					ModLog.Verbose("ItemRegistry: deposit " + s.Id + " - " + n.ToString() + " extra drop entr" + (n == 1 ? "y" : "ies") + " of " + s.CloneOf + " removed");
					// The refill time comes from RefillAt with the configured number of days. That
					// result is divided by 60 before it is stored as the respawn time in minutes.
					pickable.m_respawnTimeMinutes = (float)(DepositRefill.RefillAt(0.0,
						ModSettings.DepositRefillDays.Value, 1800.0) / 60.0);
					// Cleared so that it does not keep an object from the prefab it was cloned
					// from. It is set again below once the bundle model exists.
					pickable.m_hideWhenPicked = null;
				}

				BundleVisuals.Apply(s.Id, gameObject);
				// The "gp_model" child is looked up only after BundleVisuals.Apply. If it is not
				// there, picking hides nothing.
				transform = gameObject.transform.Find("gp_model");
				if ((Object)pickable != (Object)null && (Object)transform != (Object)null)
					pickable.m_hideWhenPicked = transform.gameObject;
				KyPrefabs.Add(gameObject);
				KyItemsContributions.Contribute(s, gameObject, false);
				ModLog.Verbose("ItemRegistry: deposit " + s.Id + " cloned from " + s.CloneOf + ", respawn " + ((Object)pickable != (Object)null ? pickable.m_respawnTimeMinutes.ToString("0.#") + " min" : "no Pickable"));
			}
		}

		internal static System.Collections.Generic.IList<CostLine> CostsOf(ItemSpec s) => Costs(s);

		/// <summary>
		/// Returns the spec's own Cost list, not a copy, so a caller that changes it changes the
		/// spec.
		/// </summary>
		private static System.Collections.Generic.IList<CostLine> Costs(ItemSpec s)
		{
			if (RuleLog.IsOn())
				ModLog.Verbose(string.Format("FeatureSet.Costs({0}): returns {1} line(s)", s.Id, s.Cost.Count));
			return s.Cost;
		}

		internal static int YieldOf(ItemSpec s) => Yield(s);

		private static int Yield(ItemSpec s)
		{
			if (RuleLog.IsOn())
				ModLog.Verbose(string.Format("FeatureSet.Yield({0}): returns {1}", s.Id, s.Yield));
			return s.Yield;
		}

		/// <summary>
		/// One per feature id. Specs are filled by Register, RecipeIds and Pieces are filled by
		/// CreateItem and CreatePiece, and Created is set once the pieces and deposits pass
		/// finishes without an exception.
		/// </summary>
		private sealed class FeatureSet
		{
			internal bool Created;
			internal readonly List<ItemSpec> Specs = new List<ItemSpec>();
			internal readonly List<string> RecipeIds = new List<string>();
			internal readonly List<Piece> Pieces = new List<Piece>();
		}
	}
}
