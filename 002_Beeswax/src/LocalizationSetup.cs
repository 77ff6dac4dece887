/*
 * Supplies the mod's display strings for each game language and loads them into the game's
 * Localization object. A static table maps a language name to key/text pairs whose keys are the
 * $-constants without their leading '$'. Apply adds a Harmony postfix to
 * Localization.SetupLanguage, so every later call to it registers the words for the language just
 * loaded. It also registers them at once when a Localization instance already exists, which covers
 * a language that was set up before the patch. RegisterWords falls back to the English set for any
 * language missing from the table and writes each pair through a reflected AddWord call.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Beeswax;

internal static class LocalizationSetup
{
    // $-keys resolve via Localize(). Resource keys produced by Localize("$beeswax_sealed")
    // must match what we register at runtime via Localization.AddWord.
    internal const string ItemName = "$item_beeswax";
    /// <summary>
    /// Each constant is a Translations key with '$' prepended; for example ScrapeLabel
    /// "$beeswax_scrape" is served by the "beeswax_scrape" entry, so renaming only one side leaves
    /// that text without a registered word.
    /// </summary>
    internal const string ItemDescription = "$item_beeswax_description";
    internal const string SealedLabel = "$beeswax_sealed";
    internal const string AlreadyWaxedLabel = "$beeswax_already_waxed";
    internal const string ApplyLabel = "$beeswax_apply";
    internal const string ScrapeLabel = "$beeswax_scrape";
    internal const string ScrapedLabel = "$beeswax_scraped";

    /// <summary>
    /// Resolved once, when the class is first used; every AddWord call goes through this
    /// MethodInfo. If AccessTools cannot find the method it yields null, and RegisterWords then
    /// returns without registering anything.
    /// </summary>
    private static readonly MethodInfo AddWordMethod = AccessTools.Method(typeof(Localization), "AddWord");

    /// <summary>
    /// The outer key is the language name as passed to SetupLanguage or returned by
    /// GetSelectedLanguage, matched case-sensitively by the default comparer. "English" must stay
    /// in the table, because RegisterWords indexes it directly as the fallback and would throw
    /// KeyNotFoundException without it. Every language here lists the same seven keys, so a
    /// language never ends up with only part of the set.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Translations =
        new Dictionary<string, Dictionary<string, string>>
        {
            ["English"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Beeswax" },
                { "item_beeswax_description", "A heavy lump of beeswax. Rub it on timber to seal out the weather." },
                { "beeswax_sealed", "Waxed" },
                { "beeswax_already_waxed", "Already waxed" },
                { "beeswax_apply", "Apply beeswax" },
                { "beeswax_scrape", "Scrape Beeswax" },
                { "beeswax_scraped", "Scraped Beeswax" },
            },
            ["German"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Bienenwachs" },
                { "item_beeswax_description", "Ein schwerer Klumpen Bienenwachs. Reibe ihn auf Holzbauteile, um sie gegen Witterung zu schützen." },
                { "beeswax_sealed", "Gewachst" },
                { "beeswax_already_waxed", "Bereits gewachst" },
                { "beeswax_apply", "Bienenwachs auftragen" },
                { "beeswax_scrape", "Bienenwachs abkratzen" },
                { "beeswax_scraped", "Bienenwachs abgekratzt" },
            },
            ["French"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Cire d'abeille" },
                { "item_beeswax_description", "Un lourd morceau de cire d'abeille. Frottez-le sur le bois pour le protéger des intempéries." },
                { "beeswax_sealed", "Ciré" },
                { "beeswax_already_waxed", "Déjà ciré" },
                { "beeswax_apply", "Appliquer la cire d'abeille" },
                { "beeswax_scrape", "Gratter la cire d'abeille" },
                { "beeswax_scraped", "Cire d'abeille grattée" },
            },
            ["Italian"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Cera d'api" },
                { "item_beeswax_description", "Un pesante blocco di cera d'api. Strofinala sul legno per proteggerlo dalle intemperie." },
                { "beeswax_sealed", "Cerato" },
                { "beeswax_already_waxed", "Già cerato" },
                { "beeswax_apply", "Applica cera d'api" },
                { "beeswax_scrape", "Raschia cera d'api" },
                { "beeswax_scraped", "Cera d'api raschiata" },
            },
            ["Spanish"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Cera de abejas" },
                { "item_beeswax_description", "Un pesado trozo de cera de abejas. Frotalo sobre la madera para protegerla de la intemperie." },
                { "beeswax_sealed", "Encerado" },
                { "beeswax_already_waxed", "Ya encerado" },
                { "beeswax_apply", "Aplicar cera de abejas" },
                { "beeswax_scrape", "Raspar cera de abejas" },
                { "beeswax_scraped", "Cera de abejas raspada" },
            },
            ["Russian"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Пчелиный воск" },
                { "item_beeswax_description", "Тяжёлый кусок пчелиного воска. Натрите им дерево, чтобы защитить его от непогоды." },
                { "beeswax_sealed", "Пропитано воском" },
                { "beeswax_already_waxed", "Уже пропитано воском" },
                { "beeswax_apply", "Нанести пчелиный воск" },
                { "beeswax_scrape", "Соскоблить пчелиный воск" },
                { "beeswax_scraped", "Пчелиный воск соскоблен" },
            },
            ["Polish"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Wosk pszczeli" },
                { "item_beeswax_description", "Ciężki brył wosku pszczelego. Natrzyj nim drewno, aby chronić je przed warunkami atmosferycznymi." },
                { "beeswax_sealed", "Pokryte woskiem" },
                { "beeswax_already_waxed", "Już pokryte woskiem" },
                { "beeswax_apply", "Nałóż wosk pszczeli" },
                { "beeswax_scrape", "Zeskrob wosk pszczeli" },
                { "beeswax_scraped", "Wosk pszczeli zeskrobany" },
            },
            ["Portuguese_Brazilian"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Cera de abelha" },
                { "item_beeswax_description", "Um pesado pedaço de cera de abelha. Esfregue na madeira para protegê-la das intempéries." },
                { "beeswax_sealed", "Encerado" },
                { "beeswax_already_waxed", "Já encerado" },
                { "beeswax_apply", "Aplicar cera de abelha" },
                { "beeswax_scrape", "Raspar cera de abelha" },
                { "beeswax_scraped", "Cera de abelha raspada" },
            },
            ["Turkish"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Balmumu" },
                { "item_beeswax_description", "Ağır bir balmumu parçası. Hava koşullarından korumak için ahşaba sürün." },
                { "beeswax_sealed", "Balmumlanmış" },
                { "beeswax_already_waxed", "Zaten balmumlanmış" },
                { "beeswax_apply", "Balmumu uygula" },
                { "beeswax_scrape", "Balmumunu kazı" },
                { "beeswax_scraped", "Balmumu kazındı" },
            },
            ["Chinese"] = new Dictionary<string, string>
            {
                { "item_beeswax", "蜂蜡" },
                { "item_beeswax_description", "一块沉重的蜂蜡。涂抹在木材上可防潮防雨。" },
                { "beeswax_sealed", "已上蜡" },
                { "beeswax_already_waxed", "已经上过蜡" },
                { "beeswax_apply", "涂抹蜂蜡" },
                { "beeswax_scrape", "刮除蜂蜡" },
                { "beeswax_scraped", "已刮除蜂蜡" },
            },
            ["Chinese_Trad"] = new Dictionary<string, string>
            {
                { "item_beeswax", "蜂蠟" },
                { "item_beeswax_description", "一塊沉重的蜂蠟。塗抹在木材上可防潮防雨。" },
                { "beeswax_sealed", "已上蠟" },
                { "beeswax_already_waxed", "已經上過蠟" },
                { "beeswax_apply", "塗抹蜂蠟" },
                { "beeswax_scrape", "刮除蜂蠟" },
                { "beeswax_scraped", "已刮除蜂蠟" },
            },
            ["Japanese"] = new Dictionary<string, string>
            {
                { "item_beeswax", "蜜蝋" },
                { "item_beeswax_description", "重い蜜蝋の塊。木材に擦りつけて天候から守る。" },
                { "beeswax_sealed", "蝋引き済み" },
                { "beeswax_already_waxed", "すでに蝋引き済み" },
                { "beeswax_apply", "蜜蝋を塗る" },
                { "beeswax_scrape", "蜜蝋を削り取る" },
                { "beeswax_scraped", "蜜蝋を削り取った" },
            },
            ["Korean"] = new Dictionary<string, string>
            {
                { "item_beeswax", "밀랍" },
                { "item_beeswax_description", "무거운 밀랍 덩어리. 목재에 문질러 날씨로부터 보호하세요." },
                { "beeswax_sealed", "왁스 처리됨" },
                { "beeswax_already_waxed", "이미 왁스 처리됨" },
                { "beeswax_apply", "밀랍 바르기" },
                { "beeswax_scrape", "밀랍 긁어내기" },
                { "beeswax_scraped", "밀랍을 긁어냄" },
            },
            ["Ukrainian"] = new Dictionary<string, string>
            {
                { "item_beeswax", "Бджолиний віск" },
                { "item_beeswax_description", "Важкий шматок бджолиного воску. Натріть ним дерево, щоб захистити його від негоди." },
                { "beeswax_sealed", "Пропитано воском" },
                { "beeswax_already_waxed", "Уже пропитано воском" },
                { "beeswax_apply", "Нанести бджолиний віск" },
                { "beeswax_scrape", "Зіскребти бджолиний віск" },
                { "beeswax_scraped", "Бджолиний віск зіскребно" },
            },
        };

    /// <summary>
    /// Called once at startup. The patch alone would miss a language that was already set up, and
    /// the immediate registration alone would miss later language changes, so both steps are
    /// needed.
    /// </summary>
    internal static void Apply()
    {
        // The patch is recorded under this Harmony id.
        Harmony harmony = new Harmony("BrareLia.Beeswax.Localization");
        // The original is found by name; if SetupLanguage cannot be found, the lookup yields null
        // and the postfix cannot be attached.
        harmony.Patch(
            original: AccessTools.Method(typeof(Localization), "SetupLanguage"),
            postfix: new HarmonyMethod(typeof(LocalizationSetup), nameof(SetupLanguagePostfix)));

        // The postfix only fires on SetupLanguage calls made after patching. Without this step, a
        // language loaded before Apply would lack these words until the next language change.
        if (Localization.instance != null)
        {
            RegisterWords(Localization.instance, Localization.instance.GetSelectedLanguage());
        }
    }

    /// <summary>
    /// Harmony binds __instance to the Localization being set up and binds language by matching the
    /// original method's parameter name. This registers the words for the language just loaded
    /// rather than for an older selection.
    /// </summary>
    private static void SetupLanguagePostfix(Localization __instance, string language)
    {
        RegisterWords(__instance, language);
    }

    private static void RegisterWords(Localization localization, string language)
    {
        // Returning quietly leaves the game's localization untouched instead of throwing inside
        // its language setup.
        if (localization == null || AddWordMethod == null)
        {
            return;
        }

        // Example: a selected language absent from the table, say "Swedish", gets the English set,
        // so the item still reads "Beeswax".
        if (!Translations.TryGetValue(language, out var words))
        {
            words = Translations["English"];
        }

        // Every pair of the chosen set is written on each call. Nothing is removed from a language
        // registered earlier.
        foreach (KeyValuePair<string, string> pair in words)
        {
            AddWord(localization, pair.Key, pair.Value);
        }
    }

    private static void AddWord(Localization localization, string key, string value)
    {
        // Arguments follow AddWord's parameter order, key then text. An exception thrown inside
        // AddWord surfaces wrapped in a TargetInvocationException.
        AddWordMethod.Invoke(localization, new object[] { key, value });
    }
}
