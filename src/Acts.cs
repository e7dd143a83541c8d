/*
 * Works out which act each player has reached and which acts the world's carriage routes belong
 * to. OfUser walks a user's unlocked V Blood buffer and maps each entry to an act, through the
 * boss table or else through its prefab's unit level. It then passes the kills and the character's
 * current gear level to ActLogic, which picks an act under the configured mode. Online collects
 * that result for each connected user, and Leader picks the farthest. OfRoute takes a route's
 * level from its patrol composition, caches it by route key and combines it with manual overrides
 * parsed from the RouteActs setting. Finals is initialised after Bosses because static
 * initialisers run in textual order, so the table is already filled when FindFinals reads it.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;

namespace CarriageTracker;

// A player's act, read off the V Blood bosses they have consumed: each known
// boss belongs to an act with a level, and the strongest boss of an act is
// that act's final. Unknown bosses fall back to their prefab's unit level.
internal static class Acts
{
    /// <summary>
    /// Level ranks bosses within an act, and the highest level in an act marks that act's final.
    /// </summary>
    internal record Boss(int Act, string Name, int Level);
    /// <summary>
    /// Keys are matched case-insensitively because the prefab names mix spellings such as "Vblood"
    /// and "VBlood". The name lookup in OfUser depends on this.
    /// </summary>
    private static readonly Dictionary<string, Boss> Bosses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CHAR_Forest_Wolf_VBlood"] = new(1, "Alpha the White Wolf", 16),
        ["CHAR_Bandit_Frostarrow_VBlood"] = new(1, "Keely the Frost Archer", 20),
        ["CHAR_Bandit_StoneBreaker_VBlood"] = new(1, "Errol the Stonebreaker", 20),
        ["CHAR_Bandit_Foreman_VBlood"] = new(1, "Rufus the Foreman", 20),
        ["CHAR_Bandit_Stalker_VBlood"] = new(1, "Grayson the Armourer", 27),
        ["CHAR_Undead_BishopOfDeath_VBlood"] = new(1, "Goreswine the Ravager", 27),
        ["CHAR_Bandit_Chaosarrow_VBlood"] = new(1, "Lidia the Chaos Archer", 30),
        ["CHAR_Bandit_Bomber_VBlood"] = new(1, "Clive the Firestarter", 30),
        ["CHAR_Vermin_DireRat_VBlood"] = new(1, "Nibbles the Putrid Rat", 30),
        ["CHAR_Bandit_Fisherman_VBlood"] = new(1, "Finn the Fisherman", 32),
        ["CHAR_Poloma_VBlood"] = new(1, "Polora the Feywalker", 35),
        ["CHAR_Forest_Bear_Dire_Vblood"] = new(1, "Kodia the Ferocious Bear", 35),
        ["CHAR_Undead_Priest_VBlood"] = new(1, "Nicholaus the Fallen", 35),
        ["CHAR_Bandit_Tourok_VBlood"] = new(1, "Quincey the Bandit King", 37),
        ["CHAR_Villager_Tailor_VBlood"] = new(2, "Beatrice the Tailor", 40),
        ["CHAR_Militia_Guard_VBlood"] = new(2, "Vincent the Frostbringer", 44),
        ["CHAR_Militia_Nun_VBlood"] = new(2, "Christina the Sun Priestess", 44),
        ["CHAR_VHunter_Leader_VBlood"] = new(2, "Tristan the Vampire Hunter", 44),
        ["CHAR_Militia_Fabian_VBlood"] = new(2, "Sir Erwin the Gallant Cavalier", 46),
        ["CHAR_Undead_Leader_Vblood"] = new(2, "Kriig the Undead General", 47),
        ["CHAR_Undead_BishopOfShadows_VBlood"] = new(2, "Leandra the Shadow Priestess", 47),
        ["CHAR_Militia_Scribe_VBlood"] = new(2, "Maja the Dark Savant", 47),
        ["CHAR_Undead_Infiltrator_VBlood"] = new(2, "Bane the Shadowblade", 50),
        ["CHAR_Militia_Glassblower_VBlood"] = new(2, "Grethel the Glassblower", 50),
        ["CHAR_Militia_Longbowman_LightArrow_Vblood"] = new(2, "Meredith the Bright Archer", 50),
        ["CHAR_Geomancer_Human_VBlood"] = new(2, "Terah the Geomancer", 53),
        ["CHAR_Wendigo_VBlood"] = new(2, "Frostmaw the Mountain Terror", 53),
        ["CHAR_Vampire_IceRanger_VBlood"] = new(2, "General Elena the Hollow", 53),
        ["CHAR_Undead_ArenaChampion_VBlood"] = new(2, "Gaius the Cursed Champion", 55),
        ["CHAR_Vampire_HighLord_VBlood"] = new(2, "General Cassius the Betrayer", 57),
        ["CHAR_VHunter_Jade_VBlood"] = new(2, "Jade the Vampire Hunter", 57),
        ["CHAR_Militia_BishopOfDunley_VBlood"] = new(2, "Raziel the Shepherd", 57),
        ["CHAR_Militia_Leader_VBlood"] = new(2, "Octavian the Militia Captain", 58),
        ["CHAR_Gloomrot_Iva_VBlood"] = new(3, "Ziva the Engineer", 60),
        ["CHAR_Gloomrot_Voltage_VBlood"] = new(3, "Domina the Blade Dancer", 60),
        ["CHAR_Gloomrot_Purifier_VBlood"] = new(3, "Angram the Purifier", 61),
        ["CHAR_Spider_Queen_VBlood"] = new(3, "Ungora the Spider Queen", 63),
        ["CHAR_Villager_CursedWanderer_VBlood"] = new(3, "Ben the Old Wanderer", 63),
        ["CHAR_Undead_ZealousCultist_VBlood"] = new(3, "Foulrot the Soultaker", 63),
        ["CHAR_Cursed_ToadKing_VBlood"] = new(3, "Albert the Duke of Balaton", 64),
        ["CHAR_WerewolfChieftain_Human"] = new(3, "Willfred the Village Elder", 64),
        ["CHAR_Undead_CursedSmith_VBlood"] = new(3, "Cyril the Cursed Smith", 65),
        ["CHAR_ChurchOfLight_Overseer_VBlood"] = new(4, "Sir Magnus the Overseer", 66),
        ["CHAR_ChurchOfLight_Sommelier_VBlood"] = new(4, "Baron du Bouchon the Sommelier", 70),
        ["CHAR_Harpy_Matriarch_VBlood"] = new(4, "Morian the Stormwing Matriarch", 70),
        ["CHAR_ArchMage_VBlood"] = new(4, "Mairwyn the Elementalist", 70),
        ["CHAR_Gloomrot_TheProfessor_VBlood"] = new(4, "Henry Blackbrew the Doctor", 74),
        ["CHAR_Blackfang_Livith_VBlood"] = new(4, "Jakira the Shadow Huntress", 75),
        ["CHAR_Blackfang_CarverBoss_VBlood"] = new(4, "Stavros the Carver", 75),
        ["CHAR_Blackfang_Lucie_VBlood"] = new(4, "Lucile the Venom Alchemist", 76),
        ["CHAR_Cursed_Witch_VBlood"] = new(4, "Matka the Curse Weaver", 76),
        ["CHAR_Winter_Yeti_VBlood"] = new(4, "Terrorclaw the Ogre", 76),
        ["CHAR_ChurchOfLight_Cardinal_VBlood"] = new(4, "Azariel the Sunbringer", 79),
        ["CHAR_Gloomrot_RailgunSergeant_VBlood"] = new(4, "Voltatia the Power Master", 79),
        ["CHAR_Blackfang_Valyr_VBlood"] = new(4, "Dantos the Forgebinder", 82),
        ["CHAR_BatVampire_VBlood"] = new(4, "Lord Styx the Night Champion", 84),
        ["CHAR_Cursed_MountainBeast_VBlood"] = new(4, "Gorecrusher the Behemoth", 84),
        ["CHAR_Vampire_BloodKnight_VBlood"] = new(4, "General Valencia the Depraved", 84),
        ["CHAR_ChurchOfLight_Paladin_VBlood"] = new(4, "Solarus the Immaculate", 86),
        ["CHAR_Manticore_VBlood"] = new(4, "Talzur the Winged Horror", 86),
        ["CHAR_Gloomrot_Monster_VBlood"] = new(4, "Adam the Firstborn", 88),
        ["CHAR_Blackfang_Morgana_VBlood"] = new(4, "Megara the Serpent Queen", 88),
        ["CHAR_Vampire_Dracula_VBlood"] = new(4, "Dracula the Immortal King", 91),
    };

    // Key of each act's final boss, read off the table: the strongest boss
    // of the act.
    private static readonly Dictionary<int, string> Finals = FindFinals();

    /// <summary>
    /// Makes one pass over the table and keeps the highest-level boss per act. Because the test is
    /// a strict greater-than, a tie keeps whichever boss was enumerated first. With this table the
    /// finals are Quincey (37) for act 1, Octavian (58) for act 2, Cyril (65) for act 3 and Dracula
    /// (91) for act 4.
    /// </summary>
    private static Dictionary<int, string> FindFinals()
    {
        // best holds the winning Boss so its level can be compared, while byAct holds that boss's
        // key, which is what OfUser matches against prefab names.
        var best = new Dictionary<int, Boss>();
        var byAct = new Dictionary<int, string>();
        foreach (var (key, boss) in Bosses)
        {
            if (!best.TryGetValue(boss.Act, out var b) || boss.Level > b.Level)
            {
                best[boss.Act] = boss;
                byAct[boss.Act] = key;
            }
        }
        return byAct;
    }

    /// <summary>
    /// Any act outside 1–4 renders as "?".
    /// </summary>
    public static string Roman(int act) => act switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", _ => "?" };
    public static int OfLevel(int level) => ActLogic.OfLevel(level);

    /// <summary>
    /// Returns 0 when the GUID has no prefab entity or the prefab has no UnitLevel. In OfRoute a 0
    /// never raises the running maximum.
    /// </summary>
    public static int LevelOf(EntityManager em, PrefabCollectionSystem prefabs, PrefabGUID guid)
    {
        if (!prefabs._PrefabGuidToEntityMap.TryGetValue(guid, out var e)) return 0;
        return Caravans.Has<UnitLevel>(em, e) ? em.GetComponentData<UnitLevel>(e).Level._Value : 0;
    }

    /// <summary>
    /// Returns 0 when the user, its character or the character's Equipment is missing. Otherwise
    /// the full gear level is floored, so 57.8 becomes 57.
    /// </summary>
    public static int LevelOfUser(EntityManager em, Entity userEntity)
    {
        if (!em.Exists(userEntity) || !Caravans.Has<User>(em, userEntity)) return 0;
        var user = em.GetComponentData<User>(userEntity);
        var character = user.LocalCharacter.GetEntityOnServer();
        if (character == Entity.Null || !em.Exists(character) || !Caravans.Has<Equipment>(em, character)) return 0;
        return (int)Math.Floor(em.GetComponentData<Equipment>(character).GetFullLevel());
    }

    /// <summary>
    /// Act is the mode-adjusted act, ByVBlood is the act from kills alone, and Drunk counts every
    /// buffer entry, including entries that resolve to no act.
    /// </summary>
    public record PlayerAct(int Act, string Boss, int BossLevel, int Drunk, int ByVBlood, int Opened, int Level, bool ByLevel);

    // Strongest boss kill; Opened is the highest act below 4 whose final is among them. Level is the
    // character right now and overrides the kills whenever the mode says
    // so; ByLevel marks the overrides that actually changed the answer.
    public static PlayerAct OfUser(EntityManager em, PrefabCollectionSystem prefabs, Entity userEntity)
    {
        // Starting at act 1 with a boss level of -1 lets any act-1 kill take the lead. With no
        // kills, boss stays null and the returned BossLevel is clamped to 0.
        var act = 1;
        var bossLevel = -1;
        var n = 0;
        var opened = 0;
        string boss = null;
        var kills = new List<(int act, bool final)>();
        // Without a progression entity or its UnlockedVBlood buffer the loop is skipped, and the
        // result rests on the character level alone.
        var progressionEntity = Entity.Null;
        if (em.Exists(userEntity) && Caravans.Has<ProgressionMapper>(em, userEntity))
        {
            var pm = em.GetComponentData<ProgressionMapper>(userEntity);
            progressionEntity = pm.ProgressionEntity.GetEntityOnServer();
        }
        if (progressionEntity != Entity.Null && em.Exists(progressionEntity)
            && em.HasBuffer<UnlockedVBlood>(progressionEntity))
        {
            var buf = em.GetBuffer<UnlockedVBlood>(progressionEntity);
            for (var i = 0; i < buf.Length; i++)
            {
                var v = buf[i].VBlood;
                // The count is taken before the act check, so entries that resolve to no act still
                // raise Drunk.
                n++;
                int a, lvl;
                string name;
                var final = false;
                if (prefabs._PrefabLookupMap.TryGetName(v, out var prefabName) && prefabName != null
                    && Bosses.TryGetValue(prefabName, out var b))
                {
                    a = b.Act; lvl = b.Level; name = b.Name;
                    // An entry is marked final only when its own key is the one FindFinals chose
                    // for its act.
                    final = Finals.TryGetValue(a, out var f) && f.Equals(prefabName, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // For bosses not in the table, the act comes from the prefab's unit level. The
                    // name falls back to the GUID hash as text when the prefab has no name.
                    lvl = LevelOf(em, prefabs, v);
                    a = OfLevel(lvl);
                    name = prefabName ?? v.GuidHash.ToString();
                }
                // Entries whose act resolves to 0 or below are left out of kills and out of the
                // ranking.
                if (a > 0)
                {
                    kills.Add((a, final));
                    // Act 4's final never counts toward Opened. For example, killing Quincey and
                    // Octavian gives Opened 2, and killing Dracula leaves it unchanged.
                    if (final && a < 4) opened = Math.Max(opened, a);
                    // A higher act wins, and within the same act the higher level wins. For
                    // example, Rufus (act 1, level 20) followed by Tristan (act 2, level 44)
                    // yields act 2, boss Tristan, level 44.
                    if (a > act || (a == act && lvl > bossLevel)) { act = a; bossLevel = lvl; boss = name; }
                }
            }
        }
        var byVBlood = ActLogic.ByVBlood(kills);
        var level = LevelOfUser(em, userEntity);
        var actByMode = ActLogic.Of(Settings.PlayerActMode, byVBlood, level);
        // ByLevel is true only when the mode's answer differs from the kill-based one.
        return new PlayerAct(actByMode, boss, Math.Max(0, bossLevel), n, byVBlood, opened, level, actByMode != byVBlood);
    }

    public record OnlinePlayer(string Name, PlayerAct Act);

    public static List<OnlinePlayer> Online(EntityManager em, PrefabCollectionSystem prefabs)
    {
        var list = new List<OnlinePlayer>();
        var q = Queries.Get(em, "User", false, Ct<User>.RO);
        // The temporary entity array is disposed in the finally block even if OfUser throws
        // partway through.
        var ents = q.ToEntityArray(Unity.Collections.Allocator.Temp);
        try
        {
            foreach (var e in ents)
            {
                var user = em.GetComponentData<User>(e);
                // Only connected users are listed. The others are read but skipped.
                if (user.IsConnected) list.Add(new OnlinePlayer(user.CharacterName.ToString(), OfUser(em, prefabs, e)));
            }
        }
        finally
        {
            ents.Dispose();
        }
        return list;
    }

    // The party's act is the farthest anyone has gone: the highest act, then
    // the strongest boss within it. null when nobody is online.
    public static OnlinePlayer Leader(List<OnlinePlayer> players)
    {
        // Because both comparisons are strict, a tie keeps the player who came earlier in the
        // list.
        OnlinePlayer leader = null;
        foreach (var p in players)
            if (leader == null || p.Act.Act > leader.Act.Act
                || (p.Act.Act == leader.Act.Act && p.Act.BossLevel > leader.Act.BossLevel)) leader = p;
        return leader;
    }

    /// <summary>
    /// The raw setting string is the cache key. It starts as null, and the ?? "" below keeps raw
    /// non-null, so the first call always parses.
    /// </summary>
    private static string _manualRaw;
    private static Dictionary<string, System.Collections.Generic.SortedSet<int>> _manual = new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, System.Collections.Generic.SortedSet<int>> Manual()
    {
        // The parsed map is rebuilt only when the RouteActs text has changed since the last call.
        var raw = Settings.RouteActs.Value ?? "";
        if (raw != _manualRaw)
        {
            _manual = ActLogic.ParseRouteActs(raw);
            _manualRaw = raw;
        }
        return _manual;
    }

    // The acts this world has routes for, leaving out excluded routes.
    public static HashSet<int> WithRoutes(EntityManager em, PrefabCollectionSystem prefabs)
    {
        var acts = new HashSet<int>();
        foreach (var r in Routes.All(em, prefabs))
            if (!Settings.Excluded(r.Key)) acts.UnionWith(OfRoute(em, prefabs, r).Acts);
        return acts;
    }

    /// <summary>
    /// Uses the EmptyActMode setting to decide how the player's act maps onto the acts that have
    /// routes.
    /// </summary>
    public static List<int> Served(int playerAct, HashSet<int> actsWithRoutes)
        => ActLogic.Served(playerAct, actsWithRoutes, Settings.EmptyActMode);

    public record RouteAct(int Level, System.Collections.Generic.SortedSet<int> Acts, bool Manual);

    // A route's level is the highest unit level in its patrol's composition,
    // memoised per route key.
    private static readonly Dictionary<string, int> LevelCache = new();

    public static RouteAct OfRoute(EntityManager em, PrefabCollectionSystem prefabs, Routes.Route route)
    {
        // The level is computed once per key and then reused, so later changes to the patrol's
        // composition are not re-read. The act set is still recomputed on every call, so edits to
        // RouteActs take effect.
        if (!LevelCache.TryGetValue(route.Key, out var level))
        {
            // The carriage horses don't count toward the route's level.
            level = 0;
            if (em.Exists(route.Patrol) && em.HasBuffer<UnitCompositionGroupUnitEntry>(route.Patrol))
            {
                var comp = em.GetBuffer<UnitCompositionGroupUnitEntry>(route.Patrol);
                for (var i = 0; i < comp.Length; i++)
                    if (comp[i].Unit is PrefabGUID u
                        && (!prefabs._PrefabLookupMap.TryGetName(u, out var uName)
                            || uName == null || !uName.StartsWith("CHAR_CarriageHorse_", StringComparison.Ordinal)))
                        level = Math.Max(level, LevelOf(em, prefabs, u));
            }
            LevelCache[route.Key] = level;
        }
        // The manual flag reports whether a RouteActs override supplied the acts instead of the
        // computed level.
        var acts = ActLogic.RouteActs(route.Key, level, Manual(), out var manual);
        return new RouteAct(level, acts, manual);
    }

    // Every act the routes with this key serve.
    public static System.Collections.Generic.SortedSet<int> OfRouteKey(EntityManager em, PrefabCollectionSystem prefabs, string key)
    {
        var acts = new System.Collections.Generic.SortedSet<int>();
        foreach (var r in Routes.All(em, prefabs))
            if (r.Key == key) acts.UnionWith(OfRoute(em, prefabs, r).Acts);
        return acts;
    }
}
