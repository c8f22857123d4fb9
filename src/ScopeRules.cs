/*
 * Decides which PlayerScope a player-list reader gets, checked in a fixed order: a config override
 * for the exact Class.Method, then one for the class, then the built-in class-name table, then
 * name patterns, and otherwise None. SetOverrides parses config text into the override table,
 * replacing it whole, so it has to run before Decide for those overrides to count. Decide also
 * hands back a short rule text naming which step chose the scope.
 */
using System;
using System.Collections.Generic;

namespace ScopePartitioningLibrary
{
    /// <summary>
    /// All state is static, so one override table is shared by every caller in the process.
    /// </summary>
    internal static class ScopeRules
    {
        /// The scope given to each known class that reads the player list.
        static readonly Dictionary<string, PlayerScope> Exact = new Dictionary<string, PlayerScope>
        {
            { "GameDirector", PlayerScope.None },
            { "PlayerAvatar", PlayerScope.None },
            { "EnemyOnScreen", PlayerScope.None },

            { "BirthdayBoyBalloon", PlayerScope.Enemies },
            { "FloaterAttackLogic", PlayerScope.Enemies },
            { "SlowWalkerAttack", PlayerScope.Enemies },
            { "VirusEnemyInfection", PlayerScope.Enemies },
            { "VirusPopUp", PlayerScope.Enemies },

            { "RockSlide", PlayerScope.Hazards },
            { "RockSlideRock", PlayerScope.Hazards },
            { "BreakableFloorTrigger", PlayerScope.Hazards },
            { "Larva", PlayerScope.Hazards },
            { "LarvaPimpleSpawner", PlayerScope.Hazards },
            { "MineCart", PlayerScope.Hazards },
            { "LightManager", PlayerScope.Hazards },
            { "AmbienceBreakers", PlayerScope.Hazards },
            { "SlowProjectile", PlayerScope.Hazards },
            { "BreakableFloor", PlayerScope.Hazards },
            { "MonkeyBox", PlayerScope.Hazards },
            { "ToiletFun", PlayerScope.Hazards },
            { "FlatScreenTV", PlayerScope.Hazards },
            { "MuseumLaserLogic", PlayerScope.Hazards },
            { "MuseumPropMoneyHead", PlayerScope.Hazards },

            { "WizardAquaHabitat", PlayerScope.Valuables },
            { "Cauldron", PlayerScope.Valuables },
            { "LevitationSphere", PlayerScope.Valuables },
            { "MusicalValuableLogic", PlayerScope.Valuables },

            { "ShopKeeper", PlayerScope.NPCs },
            { "MuseumMegaSemiBot", PlayerScope.NPCs },
            { "CosmeticShopMachine", PlayerScope.NPCs },
            { "CosmeticShopMachineAnimator", PlayerScope.NPCs },

            { "TruckHealer", PlayerScope.Items },
            { "ChargingStation", PlayerScope.Items },
            { "PhysGrabCart", PlayerScope.Items },

            { "LevelGenerator", PlayerScope.LevelFlow },
            { "RunManager", PlayerScope.LevelFlow },
            { "ExtractionPoint", PlayerScope.LevelFlow },
            { "TruckScreenText", PlayerScope.LevelFlow },
            { "StatsManager", PlayerScope.LevelFlow },
            { "ShopManager", PlayerScope.LevelFlow },
            { "UpgradeStand", PlayerScope.LevelFlow },
            { "Arena", PlayerScope.LevelFlow },
            { "ArenaRace", PlayerScope.LevelFlow },
            { "TutorialDirector", PlayerScope.LevelFlow },
            { "ValuableDirector", PlayerScope.LevelFlow },
            { "RoundDirector", PlayerScope.LevelFlow },
            { "RunManagerPUN", PlayerScope.LevelFlow },
            { "ReloadScene", PlayerScope.LevelFlow },
            { "SessionManager", PlayerScope.LevelFlow },
            { "Module", PlayerScope.LevelFlow },
            { "ModuleConnectObject", PlayerScope.LevelFlow },
            { "ExtractionHalloweenTower", PlayerScope.LevelFlow },
            { "TruckDoor", PlayerScope.LevelFlow },
            { "TruckMenuAnimated", PlayerScope.LevelFlow },
            { "TruckScreenOpen", PlayerScope.LevelFlow },
            { "ShopKeycardDoor", PlayerScope.LevelFlow },

            { "SpectateCamera", PlayerScope.CameraAndUI },
            { "LoadingUI", PlayerScope.CameraAndUI },
            { "ChatManager", PlayerScope.CameraAndUI },
            { "DebugCommandHandler", PlayerScope.CameraAndUI },
            { "DirtFinderCounter", PlayerScope.CameraAndUI },
            { "GameplayButtonCosmetics", PlayerScope.CameraAndUI },
            { "MapToolController", PlayerScope.CameraAndUI },
            { "PlayerListDisplay", PlayerScope.CameraAndUI },

            { "PlayerVoiceChat", PlayerScope.VoiceAndEyes },
            { "PlayerEyes", PlayerScope.VoiceAndEyes },
            { "SemiEyes", PlayerScope.VoiceAndEyes },
            { "DebugComputerCheck", PlayerScope.VoiceAndEyes },

            { "PunManager", PlayerScope.Network },
            { "NetworkManager", PlayerScope.Network },
        };

        /// Fallbacks for classes not listed above, matched on the class name. The first
        /// pattern that matches wins.
        static readonly (Func<string, bool> Match, PlayerScope Scope, string Rule)[] Patterns =
        {
            (n => n.StartsWith("Enemy"), PlayerScope.Enemies, "name starts with Enemy"),
            (n => n.StartsWith("Valuable") || n.EndsWith("Valuable"), PlayerScope.Valuables, "name starts or ends with Valuable"),
            (n => n.StartsWith("Item"), PlayerScope.Items, "name starts with Item"),
            (n => n.EndsWith("Trap") || n.StartsWith("Trap") || n.StartsWith("Animatronic"), PlayerScope.Hazards, "a trap or animatronic"),
            (n => n.StartsWith("Menu") || n.StartsWith("Platforms."), PlayerScope.CameraAndUI, "a menu or platform class"),
        };

        /// <summary>
        /// Keys are the raw text left of '=' and use the default case-sensitive comparer, so
        /// 'shopkeeper=NPCs' never matches the class ShopKeeper even though the scope name itself
        /// is parsed ignoring case.
        /// </summary>
        static Dictionary<string, PlayerScope> overrides = new Dictionary<string, PlayerScope>();

        /// "ClassName=Scope" or "ClassName.MethodName=Scope", separated by ';' or ','.
        internal static void SetOverrides(string text, Action<string> warn)
        {
            // A fresh table is assigned before the blank check, so calling with empty text removes
            // every earlier override instead of keeping them.
            overrides = new Dictionary<string, PlayerScope>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            // Both ';' and ',' end an entry, so a combined scope cannot be written with commas;
            // '|' is used instead and turned back into ',' before parsing.
            foreach (string part in text.Split(new[] { ';', ',' }))
            {
                string entry = part.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }
                int split = entry.IndexOf('=');
                // split is -1 when there is no '=' and 0 when the entry starts with it, so both a
                // missing sign and an empty target take this branch.
                if (split <= 0)
                {
                    warn("Override '" + entry + "' has no '=': skipped.");
                    continue;
                }
                string target = entry.Substring(0, split).Trim();
                PlayerScope scope;
                // Parsing ignores case and, after the '|' swap, accepts flag lists:
                // 'Larva=hazards|enemies' becomes 'hazards,enemies' and yields Hazards | Enemies
                // (3); a plain number such as '9' also parses, giving Enemies | NPCs, while an
                // empty value fails.
                if (!Enum.TryParse(entry.Substring(split + 1).Trim().Replace('|', ','), true, out scope))
                {
                    warn("Override '" + entry + "': unknown scope: skipped.");
                    continue;
                }
                // Indexer assignment means a target named twice keeps its last entry rather than
                // throwing.
                overrides[target] = scope;
            }
        }

        /// <summary>
        /// Method overrides beat class overrides: with 'ShopKeeper=Hazards;ShopKeeper.Update=None',
        /// ShopKeeper.Update gets None with rule 'config override (method)' and every other
        /// ShopKeeper method gets Hazards with 'config override (class)'.
        /// </summary>
        internal static PlayerScope Decide(string outerClass, string method, out string rule)
        {
            PlayerScope scope;
            if (overrides.TryGetValue(outerClass + "." + method, out scope))
            {
                rule = "config override (method)";
                return scope;
            }
            if (overrides.TryGetValue(outerClass, out scope))
            {
                rule = "config override (class)";
                return scope;
            }
            // The table is checked before the patterns, which pins listed names: EnemyOnScreen
            // would match the Enemy prefix but resolves to None with rule 'class name'.
            if (Exact.TryGetValue(outerClass, out scope))
            {
                rule = "class name";
                return scope;
            }
            // Patterns are tried in array order and the first hit wins, so a class named ItemTrap
            // gets Items rather than Hazards, and EnemyValuable gets Enemies.
            foreach (var p in Patterns)
            {
                if (p.Match(outerClass))
                {
                    rule = p.Rule;
                    return p.Scope;
                }
            }
            // Any class no step recognises, an empty class name included, ends here with None and
            // the rule 'no rule'.
            rule = "no rule";
            return PlayerScope.None;
        }
    }
}
