/*
 * Gives bots stable, non-repeating display names and makes sure labels can draw them. The catalog
 * treats a fixed name list, followed by every head-plus-tail combination, as one index space with
 * some indices blanked. The deck walks that space in a seeded coprime-stride order and skips the
 * blanks. StudyBotNames fills a per-slot list from one deck whose seed and cursor persist in
 * PlayerPrefs, and clears the list when the round or race object changes. SupportName chains
 * runtime font fallbacks so unusual characters render.
 */
using TalbeRen.Networking;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public static class StudyBotNameCatalog
{
    /// <summary>
    /// Indices below Legacy.Length map straight to these entries; generated names start after them.
    /// </summary>
    public static readonly string[] Legacy =
    {
        "Lucas","Mariana","Gabriel","Ana Clara","Pedro","Beatriz","João Vitor","Camila","Rafael","Júlia",
        "Bruno","Larissa","Felipe","Isabela","Gustavo","Amanda","Thiago","Letícia","Diego","Fernanda",
        "Matheus","Luiza","Caio","Bianca","Vinícius","Sofia","André","Carolina","Renan","Vitória",
        "Dudu","Biazinha","Léo","Nandinha","GuiGui","Teté","Cacá","Paulinho","Jujuba","Zezinho",
        "Biel","Malu","TioZé","Pedrinho","Naná","Luluzinha","Rafinha","Dani","Kaká","Mimi",
        "CapyRush",
        "DarkNinja",
        "NoScopeBR",
        "PixelHunter",
        "xX_Lob0_Xx",
        "ShadowFox",
        "LunaGG",
        "ToxicPanda",
        "NinjaDoPix",
        "LagSupremo",
        "ZeroPing",
        "FuriaBR",
        "Capivara.exe",
        "MestreDoCaos",
        "MoonLight",
        "ZecaDoFart",
        "SóNoSusto",
        "TropaDoLago",
        "SemFreio",
        "Respawnou",
        "NinjaDeChinelo",
        "BalaDeCoco",
        "CaféComLag",
        "PatoDeElite",
        "ModoSoneca",
        "BiscoitoGG",
        "AquaWolf",
        "MagoDoWiFi",
        "CtrlZ",
        "PipocaPro",
        "[BR] Phoenix",
        "[GG] Luna",
        "xX_Kaos_Xx",
        "{Neo}",
        "~Aurora~",
        "»Fênix«",
        "•Luna•",
        "†Shadow†",
        "★Kira★",
        "彡Ryu彡",
        "ツNeko",
        "Łuкас",
        "ÐarkØ",
        "Ømega",
        "Æther",
        "ßruxo",
        "†ZéDoLago†",
        "[013] Biel",
        "D4rk_S0ul",
        "M4ri.exe",
        "B!el",
        "L3o_77",
        "K4uã",
        "NØVA",
        "µPixel",
        "Ωmega",
        "αlpha",
        "Σclipse",
        "★Malu★",
        "•Capy•",
        "ChuvaMansa",
        "SolDeInverno",
        "Luar",
        "RaposaAzul",
        "CactoVoador",
        "PimentaRosa",
        "Quindim",
        "Trovão",
        "PéDePano",
        "CapitãoCafé",
        "DonaEncrenca",
        "SombraMansa",
        "MaréAlta",
        "JabutiTurbo",
        "MangaVerde",
        "PinguimBR",
        "VentoSul",
        "NuvemRoxa",
        "TucanoGG",
        "PudimCósmico"
    };
    /// <summary>
    /// Heads and Tails are split from pipe-separated strings; each generated name is one head
    /// followed by one tail.
    /// </summary>
    static readonly string[] Heads =
        ("Capy|Capivara|Pato|Gato|Lobo|Raposa|Tucano|Jabuti|Sapo|Coruja|Panda|Urso|Guara|Onca|Arara|Quati|" +
        "Lontra|Foca|Coala|Koala|Castor|Doninha|Esquilo|Lebre|Garca|Sabia|Canario|Macaco|Tamandua|Teiu|Tatu|Peixe|" +
        "Rio|Lago|Lagoa|Mar|Onda|Brisa|Vento|Nuvem|Chuva|Raio|Trovao|Nevoa|Sereno|Orvalho|Gelo|Neve|Fogo|" +
        "Pedra|Rocha|Cristal|Areia|Terra|Barro|Musgo|Flor|Folha|Raiz|Galho|Cacto|Bambu|Cedro|Ipe|" +
        "Astro|Cometa|Meteoro|Planeta|Estrela|Lua|Sol|Satelite|Cosmos|Nebula|Orbita|Quasar|Pulsar|Nova|Supernova|" +
        "Galaxia|Zodiaco|Eclipse|Aurora|Polaris|Sirius|Orion|Vega|Altair|Atlas|Titan|Lunar|Solar|Marte|Venus|Saturno|Netuno|" +
        "Pipoca|Pudim|Cafe|Cacau|Chocolate|Pimenta|Quindim|Jujuba|Biscoito|Cookie|Bolacha|Pacoca|Cocada|Tapioca|Cuscuz|Farofa|" +
        "Mandioca|Milho|Mel|Manga|Banana|Caju|Pitanga|Goiaba|Amora|Acai|Pessego|Kiwi|Lima|Limao|Melao|Churros|" +
        "Pixel|Byte|Bit|Ping|Lag|Combo|Dash|Spawn|Quest|Save|Level|Skill|Score|Check|Boost|Drift|Turbo|Nitro|Flash|Zoom|Click|Mouse|Tecla|Controle|Voxel|Cursor|Portal|Mapa|Rota|Loop|Replay|Reset|" +
        "Ninja|Samurai|Monge|Mago|Bruxo|Feitico|Arqueiro|Guerreiro|Cavaleiro|Pirata|Capitao|Marujo|Viking|Gladio|Lanceiro|Sentinela|Ranger|Bardo|Druida|Xama|Scout|Guardiao|Heroi|Rei|Rainha|Duque|Barao|Escudeiro|Patrulha|Andarilho|Explorador|Aventureiro|" +
        "Eco|Som|Beat|Baixo|Bateria|Guitarra|Teclado|Piano|Flauta|Viola|Violao|Ukulele|Tambor|Pandeiro|Cuica|Apito|Acorde|Nota|Ritmo|Melodia|Sinfonia|Samba|Forro|Funk|Rock|Jazz|Blues|Rap|HipHop|Reggae|Disco|Solo|" +
        "Barco|Bote|Boia|Remo|Vela|Ancora|Corda|Barril|Balde|Bau|Chave|Bussola|Lanterna|Martelo|Bigorna|Engrenagem|Mola|Parafuso|Prego|Porca|Arruela|Chapa|Placa|Escudo|Espada|Lanca|Arco|Flecha|Tridente|Elmo|Capa|Bota").Split('|');
    static readonly string[] Tails =
        ("Turbo|Veloz|Agil|Rapido|Ligeiro|Zap|Flash|Dash|Drift|Sprint|Salto|Pulo|Giro|Curva|Impulso|Fluxo|Ritmo|Rush|Surfe|Remada|Rema|Nado|Navega|Voa|Voo|Corre|Passe|Pique|Arranca|Dispara|Disparo|Avanca|" +
        "Azul|Verde|Roxo|Lilas|Rosa|Coral|Rubro|Branco|Preto|Cinza|Cobre|Ouro|Prata|Bronze|Neon|Pastel|Marfim|Jade|Ambar|Rubi|Safira|Opala|Perola|Indigo|Violeta|Ciano|Magenta|Lima|Caramelo|Areia|Castanho|Nata|" +
        "Solar|Lunar|Astral|Estelar|Cosmico|Sideral|Orbital|Sirius|Eclipse|Aurora|Sereno|Nublado|Gelado|Quente|Morno|Frio|Brisa|Vento|Chuva|Raio|Trovao|Nevoa|Polar|Inverno|Verao|Outono|Geada|Granizo|Orvalho|Cintila|Brilha|Reluz|" +
        "Calmo|Zen|DeBoa|Suave|Leve|Meigo|Feliz|Alerta|Atento|Esperto|Astuto|Valente|Bravo|Audaz|Firme|Tenaz|Serio|Criativo|Curioso|Vivaz|Maroto|Travesso|Arteiro|Ligado|Discreto|Sutil|Franco|Amigo|Legal|Bacana|Paciente|Gentil|" +
        "Arcano|Magico|Mistico|Encanto|Runico|Feerico|Fenix|Dragon|Draco|Titan|Golem|Elfico|Aedo|Lenda|Epico|Heroico|Mitico|Sagrado|Encanta|Alquimia|Grimorio|Feitico|Oraculo|Destino|Cristal|Espectro|Celeste|Etereo|Antigo|Imortal|Eterno|Infinito|" +
        "Digital|Virtual|Voxel|Byte|Bit|Pixel|Online|Local|Retro|Futuro|Logico|Binario|Eletrico|Atomico|Quantum|Quark|Code|Codec|Login|Patch|Update|Render|Shader|Script|Frame|FPS|Hz|WiFi|Mod|Reset|Reload|Input|" +
        "DoRio|DoLago|DoMar|DaMata|DoVale|DaIlha|DaSerra|DaPraia|DoCampo|DaVila|DoPorto|DaPonte|DoCais|DoBeco|DaRua|DaTrilha|DoBosque|DaGruta|DaRocha|DoMonte|DoPico|DaDuna|DoVento|DaLua|DoSol|DoCeu|DaChuva|DaNeve|DoNorte|DoSul|DoLeste|DoOeste|" +
        "Pro|GG|OP|XP|MP|HP|Plus|Max|Mini|Mega|Ultra|Super|Boss|Chefe|Mestre|Lider|Veterano|Novato|Expert|Elite|Top|Prime|Alpha|Beta|Omega|Zero|Um|Dois|Tres|Quatro|Cinco|Dez").Split('|');
    /// <summary>
    /// At returns null for these indices, and the deck skips null entries, so these names are never
    /// handed out.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<int> Excluded = new System.Collections.Generic.HashSet<int>
    {
        147,1442,1891,1922,24930,26022,26979,29603,32363,34170,
        49086,49088,49139,49143,49146,49152,49173,49174,49179,49185,49198,49233,49234,49266,
        50899,52075,57451
    };
    public const int UniqueCount = 65639;
    /// <summary>
    /// Total index space: every legacy entry plus every head and tail pairing, excluded indices
    /// included.
    /// </summary>
    public static int VirtualCount { get { return Legacy.Length + Heads.Length * Tails.Length; } }
    /// <summary>
    /// Returns the name for an index, or null for an excluded one, and throws for anything outside
    /// 0..VirtualCount-1.
    /// </summary>
    public static string At(int index)
    {
        if (index < 0 || index >= VirtualCount) throw new System.ArgumentOutOfRangeException("index");
        if (Excluded.Contains(index)) return null;
        if (index < Legacy.Length) return Legacy[index];
        int virtualIndex = index - Legacy.Length;
        // Heads vary slowest: virtualIndex 0 gives "CapyTurbo", 1 gives "CapyVeloz", and
        // Tails.Length gives "CapivaraTurbo".
        return Heads[virtualIndex / Tails.Length] + Tails[virtualIndex % Tails.Length];
    }
}
/// <summary>
/// Hands out catalog values in a seeded order that visits each index once per cycle of count calls,
/// and can resume from a saved cursor.
/// </summary>
public sealed class StudyBotNameDeck
{
    /// <summary>
    /// physicalIndex = (cursor * stride + offset) mod count; because stride is coprime to count,
    /// this map is a permutation of 0..count-1.
    /// </summary>
    readonly int count, stride, offset;
    readonly System.Func<int, string> valueAt;
    public int Cursor { get; private set; }
    public StudyBotNameDeck(int count, System.Func<int, string> valueAt, uint seed, int cursor = 0) {
        if (count < 1) throw new System.ArgumentOutOfRangeException("count");
        this.count = count; this.valueAt = valueAt ?? throw new System.ArgumentNullException("valueAt");
        // Negative cursors start at 0, and oversized ones wrap.
        Cursor = System.Math.Max(0, cursor) % count;
        if (count == 1) { stride = 1; offset = 0; return; }
        // Starts stride in 1..count-1 and steps upward with wraparound until it is coprime to
        // count; 1 always qualifies, so the loop ends. Example: count 10 and seed 7 give 8 (gcd
        // 2), then 9 (gcd 1), so stride is 9.
        int value = 1 + (int)(seed % (uint)(count - 1));
        while (Gcd(value, count) != 1) value = value % (count - 1) + 1;
        stride = value; offset = (int)((seed ^ 2654435769u) % (uint)count);
    }
    static int Gcd(int a, int b) { while (b != 0) { int t = a % b; a = b; b = t; } return a; }
    public string Next() {
        // Makes at most count attempts, one full cycle; if every value is null or empty, it throws
        // instead of looping forever.
        for (int attempts = 0; attempts < count; attempts++) {
            // The long product keeps cursor times stride from overflowing int before the modulo.
            int physicalIndex = (int)(((long)Cursor * stride + offset) % count);
            // The cursor advances even for skipped values, so a blank costs one step and comes
            // round again only after a full cycle.
            Cursor = (Cursor + 1) % count;
            string value = valueAt(physicalIndex);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        throw new System.InvalidOperationException("Bot catalog has no valid names");
    }
}
public static class StudyBotNames
{
    const string SeedKey = "Study.BotNames.Seed", CursorKey = "Study.BotNames.Cursor";
    /// <summary>
    /// assigned holds the name for each slot in the current round; deck is created on the first
    /// Fill.
    /// </summary>
    static StudyBotNameDeck deck; static readonly List<string> assigned = new List<string>(50);
    static TMP_FontAsset fallback; static TMP_FontAsset extra;
    /// <summary>
    /// Round number and race instance id of the last nonzero-round request; hasRound stays false
    /// until the first one.
    /// </summary>
    static uint lastRound; static int lastRace; static bool hasRound;
    /// <summary>
    /// Runs at subsystem registration, before scenes load, so statics from a previous play session
    /// are dropped and runtime font assets are destroyed.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset() { deck = null; assigned.Clear(); hasRound = false; lastRound = 0; lastRace = 0; if (fallback) Object.Destroy(fallback); fallback = null; if (extra) Object.Destroy(extra); extra = null; }
    static void Fill(int slot) {
        if (deck == null) {
            // On a first run the seed comes from a new GUID hash and is stored, so later launches
            // rebuild the same deck order.
            int seed = PlayerPrefs.HasKey(SeedKey) ? PlayerPrefs.GetInt(SeedKey) : System.Guid.NewGuid().GetHashCode();
            PlayerPrefs.SetInt(SeedKey, seed);
            deck = new StudyBotNameDeck(StudyBotNameCatalog.VirtualCount, StudyBotNameCatalog.At, (uint)seed, PlayerPrefs.GetInt(CursorKey, 0));
        }
        // Always fills to at least 50 names, or far enough to cover the requested slot.
        int target = System.Math.Max(50, slot + 1);
        while (assigned.Count < target) assigned.Add(deck.Next());
        // The cursor is saved after each fill, so a later launch or round draws names after the
        // ones already used.
        PlayerPrefs.SetInt(CursorKey, deck.Cursor); PlayerPrefs.Save();
    }
    public static string ForSlot(int slot) {
        // Negative slots map to 0; slots at 4096 or above throw.
        slot = System.Math.Max(0, slot); if (slot >= 4096) throw new System.ArgumentOutOfRangeException("slot");
        // A slot keeps the same name until assigned is cleared.
        if (assigned.Count <= slot) Fill(slot); return assigned[slot];
    }
    public static string ForSlot(int slot, uint round) {
        if (round != 0) {
            var race = RaceState.Instance; int raceId = race ? race.GetInstanceID() : 0;
            // The first tracked round only records its ids. A later change of round number or race
            // object clears the list, so the next requests draw fresh names from the deck's
            // cursor.
            if (hasRound && (lastRound != round || lastRace != raceId)) assigned.Clear();
            lastRound = round; lastRace = raceId; hasRound = true;
        }
        return ForSlot(slot);
    }
    public static void SupportName(TMP_Text label, string name) {
        // Rich text is off so that characters such as brackets in names show literally rather than
        // being parsed as tags.
        label.richText = false;
        uint[] unsupported;
        // Returns early when the label's font covers every character, searching its fallbacks and
        // adding glyphs on demand.
        if (label.font && label.font.HasCharacters(name, out unsupported, true, true)) return;
        // The fallback asset is created once from a Resources font, with dynamic atlas population
        // so glyphs can be added at runtime.
        if (!fallback) { var font = Resources.Load<Font>("NicknameFont"); if (font) { fallback = TMP_FontAsset.CreateFontAsset(font); fallback.name = "Nicks - caracteres especiais"; fallback.atlasPopulationMode = AtlasPopulationMode.Dynamic; } }
        if (fallback) {
            string chars;
            fallback.TryAddCharacters(name, out chars, false);
            if (!string.IsNullOrEmpty(chars)) {
                if (!extra) {
                    var font = Resources.Load<Font>("obvera/localization/fonts/notosans/NotoSansSC-Bold");
                    if (font) { extra = TMP_FontAsset.CreateFontAsset(font); extra.name = "Nicks - simbolos e caracteres asiaticos"; }
                }
                if (extra) {
                    // Characters the first fallback could not add go into a second asset, chained
                    // behind it; the Contains checks keep repeat calls from adding duplicate
                    // entries.
                    string ignored; extra.TryAddCharacters(chars, out ignored, false);
                    if (fallback.fallbackFontAssetTable == null) fallback.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!fallback.fallbackFontAssetTable.Contains(extra)) fallback.fallbackFontAssetTable.Add(extra);
                }
            }
            // Attaches the fallback to the label's font asset itself, so every text sharing that
            // asset gains it.
            if (label.font) { if (label.font.fallbackFontAssetTable == null) label.font.fallbackFontAssetTable = new List<TMP_FontAsset>(); if (!label.font.fallbackFontAssetTable.Contains(fallback)) label.font.fallbackFontAssetTable.Add(fallback); }
        }
    }
}
