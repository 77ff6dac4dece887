using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using static Skills;

namespace MELVINEX.SkillLoss
{
	#region enums

	public enum LossMode { Level, TotalXp }
	public enum Scope { Off, Category, Skill }
	public enum Toggle { Off, On }

	/// <summary>What killed the player; each cause has a loss multiplier in [2 - Death Causes] (used when DeathCauses = On).</summary>
	public enum DeathCause { Enemy, PvP, Fall, Drowning, Environment, Accident, Other }

	#endregion

	#region Config load

	internal static class PluginConfig
	{
		internal const float VanillaNormalLoss = 5f; // vanilla: Player penalty "Normal" is 5%

		private const string TogglesSection = "0 - Toggles";
		private const string GeneralSection = "1 - General";
		private const string CausesSection = "2 - Death Causes";
		private const string CategoriesPrefix = "3 - Categories - ";
		private const string SkillsPrefix = "4 - Skills - ";

		// Category for skills added by other mods - the [Modded] value of each config parameter.
		internal const string ModdedCategory = "Modded";

		internal static ManualLogSource Log; // the logging instance of the plugin

		#region values and raw config access

		internal static ConfigEntry<Scope> LossScope; // Off = server setting, Category = categories, Skill = skills
		internal static ConfigEntry<Scope> LossCapScope; // Off = no cap
		internal static ConfigEntry<Scope> CatchUpScope; // Off = no bonus
		internal static ConfigEntry<Scope> XpGainScope; // Off = x1
		internal static ConfigEntry<Toggle> DeathCausesToggle; // Off = don't multiply the loss by the death cause below
		internal static ConfigEntry<LossMode> Mode;
		internal static ConfigEntry<bool> ApplyWorldDeathPenalty; // true = multiply the configured loss by the server setting (relative to Normal)
		internal static ConfigEntry<bool> DebugLogging; // detailed log output for testing

		private static ConfigFile _config; // kept to create the config entries of skills found later (modded skills)

		// The config sections: per category, per skill (vanilla and modded), and the category of each vanilla skill
		private static readonly Dictionary<string, GroupSettings> CategorySettings = new Dictionary<string, GroupSettings>(); // by category name
		/// <summary>
		/// Keyed by the skill id as int, because modded skills use ids outside the named enum
		/// values.
		/// </summary>
		private static readonly Dictionary<int, GroupSettings> SkillSettings = new Dictionary<int, GroupSettings>(); // by skill type
		private static readonly Dictionary<int, string> VanillaCategory = new Dictionary<int, string>(); // vanilla skill type -> its category

		// Loss multiplier per death cause (scale 0.00-10.00)
		private static readonly Dictionary<DeathCause, ConfigEntry<Scale>> CauseMultiplier = new Dictionary<DeathCause, ConfigEntry<Scale>>();

		#endregion

		#region load

		internal static void Init(ConfigFile config, ManualLogSource log)
		{
			_config = config;
			Log = log;

			// In case the plugin is ever reloaded: clear leftovers of the previous load
			CategorySettings.Clear();
			SkillSettings.Clear();
			VanillaCategory.Clear();
			CauseMultiplier.Clear();

			Scale.RegisterConverter();

			// Old layout (1.1 and early 1.2 development builds) - kept only to migrate and for log messages
			var raw = ReadRaw(config.ConfigFilePath);
			// The 1.1 layout is recognised by [General] UseCategories and the absence of the
			// Toggles section; a file that has both is treated as current.
			var legacy = raw.ContainsKey("General") && raw["General"].ContainsKey("UseCategories")
				&& !raw.ContainsKey(TogglesSection);
			// Unnumbered category sections next to the numbered Toggles section mark the
			// development layout.
			var devLayout = raw.ContainsKey(TogglesSection) && raw.ContainsKey("Combat");

			// The caller's setting is restored in the finally block, so a failing migration does
			// not leave auto-save off.
			bool saveOnConfigSet = config.SaveOnConfigSet;
			config.SaveOnConfigSet = false; // no disk write for every single definition below

			try
			{
				BindAll(config);

				// Skills added by other mods that already have a section in this file
				foreach (string key in raw.Keys)
				{
					Match modded = ModdedSectionPattern.Match(key);
					int id;
					if (modded.Success && int.TryParse(modded.Groups[2].Value, out id))
					{
						BindModdedSkill(id, modded.Groups[1].Value.Trim());
					}
				}

				// Format changes
				if (legacy)
				{
					MigrateLegacy(raw);
				}
				else if (devLayout)
				{
					MigrateDevLayout(raw);
				}
				else
				{
					MigrateMovedSkills(raw);
				}

				// Remove entries that no definition above uses
				var orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic)?
					.GetValue(config) as System.Collections.IDictionary;
				if (orphaned != null && orphaned.Count > 0)
				{
					Log?.LogInfo($"Removing {orphaned.Count} obsolete config entries.");
					orphaned.Clear();
				}

				// One explicit save writes all definitions and migrated values together, since
				// auto-save is off here.
				config.Save();
			}
			finally
			{
				config.SaveOnConfigSet = saveOnConfigSet;
			}
		}

		/// <summary>Defines all entries of the current layout (order = order in the file and in the Configuration Manager). Values are read into the config objects as well.</summary>
		private static void BindAll(ConfigFile config)
		{
			// Where the numbers come from
			LossScope = config.Bind(TogglesSection, "Loss", Scope.Skill,
				AdminOnly("Where the death loss % comes from. Off = vanilla: the world's Death penalty setting decides " +
					"(Normal 5%, Hard 7.5%, Easy 2.5%, ...); Category = 'Loss' in each [3 - Categories - ...] section; Skill = 'Loss' in each [4 - Skills - ...] section."));
			LossCapScope = config.Bind(TogglesSection, "MaxLevelsLostCap", Scope.Off,
				AdminOnly("Where the most levels a skill can lose per death comes from ('MaxLevelsLost'). Off = no cap; Category = [3 - Categories - ...] sections; Skill = [4 - Skills - ...] sections."));
			CatchUpScope = config.Bind(TogglesSection, "CatchUpXp", Scope.Off,
				AdminOnly("Where the catch-up XP values come from ('CatchUpPerLevel', 'CatchUpMax'): extra XP while a skill is below the highest level the character ever had in it. Off = no bonus; Category = [3 - Categories - ...] sections; Skill = [4 - Skills - ...] sections."));
			XpGainScope = config.Bind(TogglesSection, "XpGain", Scope.Off,
				AdminOnly("Where the XP multiplier comes from ('XpGain'). Off = normal XP; Category = [3 - Categories - ...] sections; Skill = [4 - Skills - ...] sections."));
			DeathCausesToggle = config.Bind(TogglesSection, "DeathCauses", Toggle.Off,
				AdminOnly("Off = every death loses the same; On = multiply the loss by the [2 - Death Causes] value for how you died."));

			Mode = config.Bind(GeneralSection, "LossMode", LossMode.Level,
				AdminOnly("Level = lose % of the skill level and all progress towards the next level (vanilla). " +
					"TotalXp = lose % of all XP ever earned in the skill; the level and progress bar are recalculated from what's left, so progress is kept. " +
					"Levels cost more XP the higher they are, so the same % costs fewer levels in TotalXp mode (5% XP is roughly 2% of the level)."));
			ApplyWorldDeathPenalty = config.Bind(GeneralSection, "ApplyWorldDeathPenalty", false,
				AdminOnly("true = multiply the configured Loss by the world's 'Death penalty' modifier relative to Normal (Normal x1, Easy x0.5, Hard x1.5, ...); " +
					"false = the values here are final. Not used when [0 - Toggles] Loss = Off (that already is the world's setting)."));
			DebugLogging = config.Bind(GeneralSection, "DebugLogging", false,
				new ConfigDescription("true = write details to the BepInEx log: every skill's level before/after each death, XP gained per skill with the multipliers used " +
					"(summed every 10 s), level-ups, and the stored peak levels on login. For testing; leave false on a live server."));

			// Loss multiplier per death cause - used when [0 - Toggles] DeathCauses = On
			foreach (var (cause, label) in DeathCauses)
			{
				CauseMultiplier[cause] = BindScale(config, CausesSection, cause.ToString(), new Scale(1f), 10f,
					$"Loss multiplier when the death was: {label}. 1.00 = normal loss, 0.00 = no loss, 0.50 = half, 2.00 = double. Used when DeathCauses = On.");
			}

			// Numbered sections per layer. The number is a title prefix that keeps the layers in order in the file and the Configuration Manager.

			// Layer 1 - category defaults: one per vanilla category, plus [Modded] for skills added by other mods
			var categories = VanillaSkills.Select(x => x.Category).Distinct().Concat(new[] { ModdedCategory });
			foreach (string category in categories)
			{
				string label = category == ModdedCategory ? "skill added by another mod (without a section of its own)" : $"{category.ToLowerInvariant()} skill";
				CategorySettings[category] = BindGroup(config, CategoriesPrefix + category, $"each {label}", "Category");
			}

			// Layer 2 - the skills themselves: by category, then one name in the section
			foreach (var (skill, category, name) in VanillaSkills)
			{
				VanillaCategory[(int) skill] = category;
				SkillSettings[(int) skill] = BindGroup(config, SkillsPrefix + category + " - " + name, name, "Skill");
			}
		}

		/// <summary>One set of the 5 numbers. "label" only changes the wording of the descriptions; defaults = starting values (null = built-in defaults).</summary>
		private static GroupSettings BindGroup(ConfigFile config, string section, string label, string scope, GroupSettings defaults = null)
		{
			const string used = "Used when [0 - Toggles] {0} = " + "{1}.";

			return new GroupSettings
			{
				Loss = config.Bind(section, "Loss", defaults?.Loss.Value ?? VanillaNormalLoss,
					AdminOnly($"% of {label} lost on death (0-100). {string.Format(used, "Loss", scope)}", Percent)),
				MaxLevelsLost = config.Bind(section, "MaxLevelsLost", defaults?.MaxLevelsLost.Value ?? 0f,
					AdminOnly($"Most levels {label} can lose in one death, progress bar included (fractions allowed, e.g. 1.5). 0 = no cap. {string.Format(used, "MaxLevelsLostCap", scope)}", Levels)),
				CatchUpPerLevel = BindScale(config, section, "CatchUpPerLevel", defaults?.CatchUpPerLevel.Value ?? new Scale(0f), 10f,
					$"Extra XP for every level below the highest level the character ever had in the skill (0.10 = +10% per missing level). 0.00 = none. {string.Format(used, "CatchUpXp", scope)}"),
				CatchUpMax = BindScale(config, section, "CatchUpMax", defaults?.CatchUpMax.Value ?? new Scale(1f), 100f,
					$"Upper limit of the catch-up bonus (1.00 = at most double XP). {string.Format(used, "CatchUpXp", scope)}"),
				XpGain = BindScale(config, section, "XpGain", defaults?.XpGain.Value ?? new Scale(1f), 10f,
					$"XP multiplier (1.00 = normal, 1.50 = +50%, 2.00 = double, 0.50 = half). {string.Format(used, "XpGain", scope)}"),
			};
		}

		/// <summary>A Scale setting from 0 to "max": typed text is parsed as a plain number, and values outside the range are clamped.</summary>
		private static ConfigEntry<Scale> BindScale(ConfigFile config, string section, string key, Scale defaultValue, float max, string description)
		{
			var attributes = new ConfigurationManagerAttributes
			{
				IsAdminOnly = true,
				ObjToStr = obj => obj.ToString(),
			};
			var entry = config.Bind(section, key, defaultValue,
				new ConfigDescription($"{description} Range 0.00-{max:0.00}.",
					null, attributes));
			// The converter is assigned after Bind because it falls back to entry.Value on
			// unparsable text, so the entry must exist first. Out-of-range numbers are clamped,
			// e.g. "12,5" with max 10 becomes 10.00.
			attributes.StrToObj = str => float.TryParse(str.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
				? new Scale(Math.Max(0f, Math.Min(max, value)))
				: (object) entry.Value;

			// SettingChanged fires again when Clamp assigns, but the clamped value is then in
			// range, so the second call changes nothing and the recursion stops.
			void Clamp() { float v = entry.Value.Value; if (v < 0f || v > max) entry.Value = new Scale(Math.Max(0f, Math.Min(max, v))); }
			entry.SettingChanged += (sender, args) => Clamp(); // clamp again on every change
			// Clamps the value just read from the file, since the Scale type carries no range of
			// its own.
			Clamp();
			return entry;
		}

		private static ConfigDescription AdminOnly(string description, AcceptableValueBase range = null) => new ConfigDescription(
			description,
			range,
			new ConfigurationManagerAttributes { IsAdminOnly = true });

		internal static string TogglesSummary() =>
			$"Loss={LossScope.Value}, MaxLevelsLostCap={LossCapScope.Value}, CatchUpXp={CatchUpScope.Value}, " +
			$"XpGain={XpGainScope.Value}, DeathCauses={DeathCausesToggle.Value}, LossMode={Mode.Value}, " +
			$"ApplyWorldDeathPenalty={ApplyWorldDeathPenalty.Value}";

		#endregion

		#region Lookups used by the death logic

		internal static bool IsVanilla(SkillType skill) => VanillaCategory.ContainsKey((int) skill);
		private static string CategoryOf(SkillType skill) => VanillaCategory.TryGetValue((int) skill, out var category) ? category : ModdedCategory;

		/// <summary>
		/// Off resolves to null, and each getter turns null into its neutral value: no loss
		/// override, no cap, no catch-up, x1 XP.
		/// </summary>
		private static GroupSettings Resolve(SkillType skill, Scope scope) => scope switch
		{
			Scope.Category => CategorySettings[CategoryOf(skill)],
			Scope.Skill => SkillSettings.TryGetValue((int) skill, out var s) ? s : CategorySettings[CategoryOf(skill)], // skills always have their own entry; fallback guards against unknown ids
			_ => null, // Toggle = Off -> that value is unused
		};

		// null = Loss is Off: the caller uses the server's "Death penalty" setting instead
		internal static float? GetLossPercent(SkillType skill) => Resolve(skill, LossScope.Value)?.Loss.Value;

		// 0 = no cap
		internal static float GetLevelCap(SkillType skill) => Resolve(skill, LossCapScope.Value)?.MaxLevelsLost.Value ?? 0f;

		internal static void GetCatchUp(SkillType skill, out float perLevel, out float max)
		{
			// With catch-up Off both values are 0, so max is 0 here rather than the 1.00 default
			// of CatchUpMax.
			var g = Resolve(skill, CatchUpScope.Value);
			perLevel = g?.CatchUpPerLevel.Value.Value ?? 0f;
			max = g?.CatchUpMax.Value.Value ?? 0f;
		}

		// 1 = normal XP
		internal static float GetXpGainMultiplier(SkillType skill) => Resolve(skill, XpGainScope.Value)?.XpGain.Value.Value ?? 1f;

		// 1 = normal loss
		internal static float GetCauseMultiplier(DeathCause cause)
		{
			// With the toggle Off every cause gives x1, whatever the [2 - Death Causes] values
			// are.
			return DeathCausesToggle.Value != Toggle.On ? 1f : CauseMultiplier[cause].Value.Value;
		}

		/// <summary>How the player died, read from the final hit.</summary>
		internal static DeathCause GetDeathCause(HitData hit)
		{
			// A null hit makes the switch value null, which matches no case and falls to Other.
			switch (hit?.m_hitType)
			{
				case HitData.HitType.EnemyHit: return DeathCause.Enemy;
				case HitData.HitType.PlayerHit: return DeathCause.PvP;
				case HitData.HitType.Fall: return DeathCause.Fall;
				case HitData.HitType.Drowning: return DeathCause.Drowning;
				case HitData.HitType.Burning:
				case HitData.HitType.Freezing:
				case HitData.HitType.Poisoned:
				case HitData.HitType.Water:
				case HitData.HitType.Smoke:
				case HitData.HitType.CinderFire:
				case HitData.HitType.AshlandsOcean:
				case HitData.HitType.Lava: return DeathCause.Environment;
				case HitData.HitType.Impact:
				case HitData.HitType.Cart:
				case HitData.HitType.Tree:
				case HitData.HitType.Structural:
				case HitData.HitType.Turret:
				case HitData.HitType.Boat:
				case HitData.HitType.Stalagtite:
				case HitData.HitType.Catapult:
				case HitData.HitType.Obliterated:
				case HitData.HitType.Drawbridge: return DeathCause.Accident;
				default: return DeathCause.Other; // self-inflicted, edge of the world, undefined
			}
		}

		// Skills added by other mods get a config section of their own the first time they are seen
		internal static void DiscoverModdedSkill(SkillType skill, string displayName)
		{
			int id = (int) skill;
			// None and All are not real skills and get no section. The SkillSettings check makes
			// repeated discovery a no-op.
			if (skill == SkillType.None || skill == SkillType.All || IsVanilla(skill) || SkillSettings.ContainsKey(id))
			{
				return;
			}
			var g = BindModdedSkill(id, displayName);
			Log?.LogInfo($"Added config section for modded skill '{ModdedSection(displayName, id)}' (Loss {g.Loss.Value}%).");
		}

		/// <summary>Modded skills: one of their own, started as a copy of the [Modded] values.</summary>
		private static GroupSettings BindModdedSkill(int id, string displayName)
		{
			if (SkillSettings.TryGetValue(id, out var existing))
			{
				return existing;
			}
			// The display name is part of the section name, so the same id seen under another name
			// reuses the stored group through the check above, while the file keeps the old
			// section name.
			var g = BindGroup(_config, ModdedSection(displayName, id), $"this modded skill (id {id})", "Skill", CategorySettings[ModdedCategory]);
			SkillSettings[id] = g;
			return g;
		}

		/// <summary>
		/// For example, display name "Tailoring" and id 1234 give "4 - Skills - Modded - Tailoring
		/// (1234)", which ModdedSectionPattern reads back on the next load.
		/// </summary>
		private static string ModdedSection(string displayName, int id) => $"{SkillsPrefix}{ModdedCategory} - {displayName} ({id})";

		#endregion

		#region Migrations

		// Development layout (unnumbered category and skill sections): copy into the numbered sections
		private static void MigrateDevLayout(Dictionary<string, Dictionary<string, string>> raw)
		{
			// The development layout named this toggle "LossCap". It is renamed to
			// MaxLevelsLostCap, and the value is kept only if it parses as a Scope, ignoring case.
			if (raw[TogglesSection].TryGetValue("LossCap", out var capScope) && Enum.TryParse(capScope, true, out Scope parsed))
			{
				LossCapScope.Value = parsed;
			}

			foreach (var pair in CategorySettings)
			{
				CopyGroup(raw, pair.Key, pair.Value);
			}

			foreach (var (skill, category, name) in VanillaSkills)
			{
				CopyGroup(raw, category + " - " + name, SkillSettings[(int) skill]);
			}

			// Sections named "Modded - Name (id)" are bound under the numbered name first, then
			// filled with the old values.
			foreach (string key in raw.Keys)
			{
				Match modded = DevModdedSectionPattern.Match(key);
				int id;
				if (modded.Success && int.TryParse(modded.Groups[2].Value, out id))
				{
					CopyGroup(raw, key, BindModdedSkill(id, modded.Groups[1].Value.Trim()));
				}
			}

			Log?.LogInfo("Moved the categories and skills to the numbered [3 - Categories - ...] / [4 - Skills - ...] sections.");
		}

		// A skill's section moved to another category: copy the values from the old section
		private static void MigrateMovedSkills(Dictionary<string, Dictionary<string, string>> raw)
		{
			foreach (var (skill, category, name) in VanillaSkills)
			{
				string wanted = SkillsPrefix + category + " - " + name;
				if (raw.ContainsKey(wanted))
				{
					continue;
				}
				// Same skill name - the section may live in its old category
				string found = raw.Keys.FirstOrDefault(s => s.StartsWith(SkillsPrefix) && s.EndsWith(" - " + name) && !s.StartsWith(SkillsPrefix + ModdedCategory + " - "));
				if (found != null)
				{
					CopyGroup(raw, found, SkillSettings[(int) skill]);
					Log?.LogInfo($"Moved [{found}] to [{wanted}].");
				}
			}
		}

		private static void CopyGroup(Dictionary<string, Dictionary<string, string>> raw, string section, GroupSettings target)
		{
			// A missing old section leaves the target at its defaults.
			if (!raw.TryGetValue(section, out var values))
			{
				return;
			}
			foreach (var entry in new ConfigEntryBase[] { target.Loss, target.MaxLevelsLost, target.CatchUpPerLevel, target.CatchUpMax, target.XpGain })
			{
				if (values.TryGetValue(entry.Definition.Key, out string serialized))
				{
					try
					{
						// Each value goes through the entry's own converter and range, so one bad
						// value only skips that key, with a warning.
						entry.SetSerializedValue(serialized);
					}
					catch (Exception e)
					{
						Log?.LogWarning($"Couldn't read [{section}] {entry.Definition.Key} = {serialized}: {e.Message}");
					}
				}
			}
		}

		// 1.1 layout ([General] toggles, flat [Categories], per-category skill sections, [Modded Skills]): only the loss values
		private static void MigrateLegacy(Dictionary<string, Dictionary<string, string>> raw)
		{
			string Get(string section, string key) =>
				raw.TryGetValue(section, out var values) && values.TryGetValue(key, out string v) ? v : null;
			void SetFloat(ConfigEntry<float> entry, string value)
			{
				// A comma is accepted as the decimal separator, so "7,5" reads as 7.5. Unparsable
				// or missing values leave the default in place.
				if (value != null && float.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
				{
					entry.Value = parsed;
				}
			}

			// Any value other than "true", including a missing one, gives Skill.
			LossScope.Value = string.Equals(Get("General", "UseCategories"), "true", StringComparison.OrdinalIgnoreCase) ? Scope.Category : Scope.Skill;
			if (Enum.TryParse(Get("General", "LossMode") ?? string.Empty, true, out LossMode mode))
			{
				Mode.Value = mode;
			}
			if (bool.TryParse(Get("General", "ApplyWorldDeathPenalty") ?? string.Empty, out bool apply))
			{
				ApplyWorldDeathPenalty.Value = apply;
			}

			foreach (string category in CategorySettings.Keys.Where(c => c != ModdedCategory))
			{
				SetFloat(CategorySettings[category].Loss, Get("Categories", category));
			}
			foreach (var (skill, category, name) in VanillaSkills)
			{
				SetFloat(SkillSettings[(int) skill].Loss, Get(category + " Skills", name));
			}
			// The 1.1 "Default" key under [Modded Skills] becomes the [Modded] category Loss.
			SetFloat(CategorySettings[ModdedCategory].Loss, Get("Modded Skills", "Default"));
			if (raw.TryGetValue("Modded Skills", out var modded))
			{
				// The "Default" key has no "(id)" and fails the pattern, so it is not bound as a
				// skill.
				foreach (var pair in modded)
				{
					Match m = LegacyModdedKeyPattern.Match(pair.Key);
					int id;
					if (m.Success && int.TryParse(m.Groups[2].Value, out id))
					{
						// Keys like "Name (id)" become per-skill sections, seeded from [Modded]
						// and then given the old Loss.
						SetFloat(BindModdedSkill(id, m.Groups[1].Value.Trim()).Loss, pair.Value);
					}
				}
			}

			Log?.LogInfo($"Migrated the 1.1 config to the new layout (Loss = {LossScope.Value}).");
		}

		#endregion

		#region Raw config file

		/// <summary>
		/// The name group is greedy and trimmed by callers. The id is the last parenthesised
		/// integer and may be negative.
		/// </summary>
		private static readonly Regex ModdedSectionPattern = new Regex(@"^4 - Skills - Modded - (.*)\((-?\d+)\)\s*$"); // current section name
		private static readonly Regex DevModdedSectionPattern = new Regex(@"^Modded - (.*)\((-?\d+)\)\s*$"); // development wording (unnumbered)
		private static readonly Regex LegacyModdedKeyPattern = new Regex(@"^(.*)\((-?\d+)\)\s*$"); // 1.1 wording ("Name (id)")

		/// <summary>The file as sections of raw key/value text - read before the entries above are bound, for the format changes. Comment lines are skipped.</summary>
		private static Dictionary<string, Dictionary<string, string>> ReadRaw(string path)
		{
			var sections = new Dictionary<string, Dictionary<string, string>>();
			if (!File.Exists(path))
			{
				return sections;
			}

			Dictionary<string, string> current = null;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				// A repeated section header adds to the first one, so a later duplicate key
				// overwrites an earlier one.
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					string name = line.Substring(1, line.Length - 2).Trim();
					if (!sections.TryGetValue(name, out current))
					{
						current = new Dictionary<string, string>();
						sections[name] = current;
					}
				}
				else if (current != null && line.Length > 0 && !line.StartsWith("#"))
				{
					// The split is on the first '=', so values may contain '='. A line starting
					// with '=' has no key and is skipped.
					int split = line.IndexOf('=');
					if (split > 0)
					{
						current[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
					}
				}
			}
			return sections;
		}

		private static readonly AcceptableValueRange<float> Percent = new AcceptableValueRange<float>(0f, 100f);
		/// <summary>
		/// The cap shares the 0-100 range with Percent but counts levels, not percent.
		/// </summary>
		private static readonly AcceptableValueRange<float> Levels = new AcceptableValueRange<float>(0f, 100f);

		// Every vanilla skill type: (type, category, display name) - full names, no abbreviations
		internal static readonly (SkillType Skill, string Category, string Name)[] VanillaSkills =
		{
			(SkillType.Swords, "Combat", "Swords"),
			(SkillType.Knives, "Combat", "Knives"),
			(SkillType.Clubs, "Combat", "Clubs"),
			(SkillType.Polearms, "Combat", "Polearms"),
			(SkillType.Spears, "Combat", "Spears"),
			(SkillType.Blocking, "Combat", "Blocking"),
			(SkillType.Axes, "Combat", "Axes"),
			(SkillType.Bows, "Combat", "Bows"),
			(SkillType.Crossbows, "Combat", "Crossbows"),
			(SkillType.ElementalMagic, "Combat", "Elemental Magic"),
			(SkillType.BloodMagic, "Combat", "Blood Magic"),
			(SkillType.Unarmed, "Combat", "Unarmed"),
			(SkillType.Pickaxes, "Utility", "Pickaxes"),
			(SkillType.WoodCutting, "Utility", "Woodcutting"),
			(SkillType.Fishing, "Utility", "Fishing"),
			(SkillType.Ride, "Utility", "Ride"),
			(SkillType.Cooking, "Crafting", "Cooking"),
			(SkillType.Crafting, "Crafting", "Crafting"),
			(SkillType.Farming, "Crafting", "Farming"),
			(SkillType.Jump, "Movement", "Jump"),
			(SkillType.Run, "Movement", "Run"),
			(SkillType.Sneak, "Movement", "Sneak"),
			(SkillType.Swim, "Movement", "Swim"),
			(SkillType.Dodge, "Movement", "Dodge"),
		};

		// Config key and description wording per death cause (the order is the order in the file and the Configuration Manager)
		private static readonly (DeathCause Cause, string Label)[] DeathCauses =
		{
			(DeathCause.Enemy, "killed by a creature"),
			(DeathCause.PvP, "killed by another player's direct hit"),
			(DeathCause.Fall, "fall damage"),
			(DeathCause.Drowning, "drowning"),
			(DeathCause.Environment, "burning, freezing, poison, smoke, water, Ashlands lava/ocean, cinder fire (damage over time counts here even when a creature or player caused it)"),
			(DeathCause.Accident, "trees, carts, boats, collapsing structures, traps/turrets, stalactites, catapults, obliterators, drawbridges, impacts"),
			(DeathCause.Other, "self-inflicted, edge of the world, unknown"),
		};

		#endregion
	}

	#endregion
}
