/*
 * Turns chat messages that start with a known bang command into canned announcements. A fixed
 * table pairs each command with a template that may hold {USER}, {TARGET}, {RANDOM1} and
 * {RANDOM2}, and a case-insensitive index built from that table serves TryExpand and Find.
 * ExpandTemplate fills the placeholders and draws the numbers from a hash of a seed string, so the
 * same seed always yields the same percentages. Each definition also reports whether it needs a
 * target and offers a preview rendered with fixed sample values.
 */
namespace NorvoNia.IrcClient.Services;

public sealed record FunCommandDefinition(string Command, string Template)
{
    /// <summary>
    /// Only the literal, case-sensitive {TARGET} counts, so templates without it, such as !gdm,
    /// report false.
    /// </summary>
    public bool RequiresTarget => Template.Contains("{TARGET}", StringComparison.Ordinal);
    /// <summary>
    /// The preview passes randomize false, so {RANDOM1} shows 50 and {RANDOM2} shows 75 instead of
    /// hashed values.
    /// </summary>
    public string Preview => FunCommandService.ExpandTemplate(Template, "Jij", RequiresTarget ? "iemand" : "iedereen", randomize: false);
}

public static class FunCommandService
{
    /// <summary>
    /// Every key here starts with '!', which TryExpand checks before any lookup. Keys must also
    /// differ when case is ignored, or building ByCommand throws during type initialization.
    /// </summary>
    public static IReadOnlyList<FunCommandDefinition> Commands { get; } = new[]
    {
        new FunCommandDefinition("!greyvlek", "👴 OEI! {USER} spot nog meer GRIJZE haren bij DJ Max! Tijd voor wat verf... of pure wijsheid? 🩶"),
        new FunCommandDefinition("!gdm", "✨ GOEDEMORGEN ALLEMAAL! ✨"),
        new FunCommandDefinition("!bengkske", "🚨 ALARMFASE 1! {USER} roept BENGKSKE aan! 😱 DJ MAX, STOP DE BAND! HET IS TIJD! 🚨"),
        new FunCommandDefinition("!18", "👮 HO STOP HO! {USER} grijpt in! Dit gesprek gaat de 18+ kant op... Kinderen oortjes dicht! 🔞"),
        new FunCommandDefinition("!18+", "🔥 PFFF! {USER} zet de airco op vriezen... het wordt hier VEEL te heet en stout in de chat! 🥵"),
        new FunCommandDefinition("!18m", "🔞 OEI! {USER} belt je moeder! {TARGET} Gedraag je, of je moet vroeg naar bed vanavond! 📵"),
        new FunCommandDefinition("!topper", "💯 BAM! {USER} geeft {TARGET} een dikke 10. Wat een held, wat een klasse, wat een TOPPER! 🌟"),
        new FunCommandDefinition("!ty", "🤍 {USER} wil {TARGET} even heel stijlvol bedanken. Classy! ✨"),
        new FunCommandDefinition("!leuk", "✨ Check: {USER} is vandaag {RANDOM1}% leuk en {RANDOM2}% lief! 🥰"),
        new FunCommandDefinition("!match", "💘 Liefdes-meter: De match tussen {USER} en {TARGET} is {RANDOM1}%! 💘"),
        new FunCommandDefinition("!vibe", "⚡ Vibe Check: {USER} is nu {RANDOM1}% gezellig en {RANDOM2}% ondeugend! ⚡"),
        new FunCommandDefinition("!iq", "🧠 IQ-Scan: De computer berekent dat {TARGET} een IQ heeft van {RANDOM1}! 🧠"),
        new FunCommandDefinition("!batterij", "🔋 Energie: De batterij van {USER} staat op {RANDOM1}%! Tijd voor actie! ☕"),
        new FunCommandDefinition("!bedankt", "🔊 {USER} Bedankt {TARGET} met je geweldige programma 🎶"),
        new FunCommandDefinition("!suc", "🔈 {TARGET} veel succes met je uitzending groetjes {USER} 🔊"),
        new FunCommandDefinition("!gas", "💃 *** {USER} scheurt door de woonkamer met de buro stoel met wel 400 KM per uur!!  MUZIEK VOLUIT EN GAAN MET DIE BANAAN *** 🕺"),
        new FunCommandDefinition("!lol", "🌈 {USER} rolt van zijn stoel van het lachen! 🤣"),
        new FunCommandDefinition("!hype", "🔥🔥 {USER} IS HYPE HYPE HYPE 🔥🔥"),
        new FunCommandDefinition("!welkom", "✨ WELKOM BIJ NORVONIA! LEUK DAT JE ER BENT! ✨"),
        new FunCommandDefinition("!brb", "🏃\u200D♂\uFE0F {USER} is heel even weg... zo weer terug!"),
        new FunCommandDefinition("!slaap", "💤 {USER} gaat tukken. Welterusten allemaal en tot snel! 🌙"),
        new FunCommandDefinition("!lurker", "👀 {USER} zit stilletjes mee te genieten op de achtergrond..."),
        new FunCommandDefinition("!sfeer", "✨ {USER} vindt de sfeer hier GEWELDIG! Wat een gezelligheid! ✨"),
        new FunCommandDefinition("!lekker", "😍 {USER} vindt dit een LEKKER nummertje! Volume omhoog! 🔊"),
        new FunCommandDefinition("!hitje", "⭐ DIT IS GOUD! {USER} nomineert deze plaat voor de top 1000! ⭐"),
        new FunCommandDefinition("!fout", "🤪 {USER} gaat helemaal los op dit FOUTE nummer! Heerlijk! 🤪"),
        new FunCommandDefinition("!disco", "🪩 {USER} tovert de chat om tot een DISCO! Swing die heupen! 🕺💃"),
        new FunCommandDefinition("!harder", "🔊 DE VOLUMEKNOP GAAT NAAR 11! {USER} DRAAIT DE RADIO OPEN! 🔊"),
        new FunCommandDefinition("!zacht", "🤫 Ssst... {USER} luistert aandachtig naar dit gevoelige nummer..."),
        new FunCommandDefinition("!dans", "♪ ♫ {USER} gaat helemaal los: I LIKE TO MOVE IT MOVE IT ♩ ♫"),
        new FunCommandDefinition("!meezingen", "🎤 {USER} pakt de microfoon en zingt uit volle borst mee! 🎶"),
        new FunCommandDefinition("!solo", "🎸 Tidelidieliedie! {USER} speelt een waanzinnige LUCHTGITAAR SOLO! 🎸"),
        new FunCommandDefinition("!drum", "🥁 {USER} slaat de pannen van het dak! BOEM KLATS! 🥁"),
        new FunCommandDefinition("!bass", "🔈 BOEM BOEM! {USER} voelt de bass in zijn onderbuik trillen! 🔈"),
        new FunCommandDefinition("!handjes", "🙌 HANDJES IN DE LUCHT! {USER} ZIET ZE GRAAG! KOM OP ALLEMAAL! 🙌"),
        new FunCommandDefinition("!hakken", "👟 HAKKUHH! {USER} gaat helemaal los op de beat! STAMPEN! 👟"),
        new FunCommandDefinition("!swing", "💃 {USER} swingt de heupen los! Kijk ze gaan! 🕺"),
        new FunCommandDefinition("!jump", "🦘 JUMP JUMP! {USER} springt dwars door het plafond heen! 🦘"),
        new FunCommandDefinition("!dj", "🎧 {USER} vindt dat de DJ geweldig draait! GA ZO DOOR! 🎹"),
        new FunCommandDefinition("!djtop", "🏆 {USER} vindt de DJ een absolute TOPPER! Bedankt voor de muziek! 🎧"),
        new FunCommandDefinition("!thnx", "🙏 {USER} bedankt {TARGET} hartelijk! You rock! 🤘"),
        new FunCommandDefinition("!buiging", "🙇 {USER} maakt een diepe buiging voor {TARGET}. Respect!"),
        new FunCommandDefinition("!knuffel", "🤗 {USER} geeft {TARGET} een dikke knuffel! ❤\uFE0F"),
        new FunCommandDefinition("!zoen", "💋 {USER} blaast een handkusje naar {TARGET}... Mwah! 💋"),
        new FunCommandDefinition("!roos", "🌹 {USER} geeft een prachtige rode roos aan {TARGET}. Zo lief!"),
        new FunCommandDefinition("!applaus", "👏 {USER} geeft een STAANDE OVATIE voor {TARGET}! 👏"),
        new FunCommandDefinition("!highfive", "🙏 KLETS! {USER} geeft een high-five aan {TARGET}! 🙏"),
        new FunCommandDefinition("!box", "👊 {USER} geeft een bokswedstrijd-groet aan {TARGET}. Boem! 👊"),
        new FunCommandDefinition("!biertje", "🍺 {USER} geeft een ijskoud biertje aan {TARGET}! Proost maat! 🍻"),
        new FunCommandDefinition("!wijn", "🍷 {USER} schenkt een goed glas rood in voor {TARGET}... Santé!"),
        new FunCommandDefinition("!jaeger", "🥃 {USER} trakteert {TARGET} op een ijskoude Jägermeister! PROOST! 🦌"),
        new FunCommandDefinition("!shotje", "🥃 {USER} DOET EEN SHOTJE MET {TARGET}! 1... 2... 3... ATJE! 😵"),
        new FunCommandDefinition("!koffie", "☕ {USER} heeft verse koffie gezet voor {TARGET}. Pas op, heet!"),
        new FunCommandDefinition("!thee", "🍵 {USER} brengt een kopje thee met een koekje naar {TARGET} 🍪"),
        new FunCommandDefinition("!fris", "🥤 {USER} geeft een lekker koud glas fris aan {TARGET}. Verfrissend!"),
        new FunCommandDefinition("!popcorn", "🍿 {USER} deelt zijn popcorn met {TARGET}. Smullen maar!"),
        new FunCommandDefinition("!taart", "🍰 {USER} snijdt een groot stuk taart af voor {TARGET}! 🎉"),
        new FunCommandDefinition("!polonaise", "🚂 {USER} start de POLONAISE achter {TARGET} aan! Pak de schouders! 🚂"),
        new FunCommandDefinition("!proost", "🥂 {USER} heft het glas met {TARGET}: OP EEN GEWELDIGE UITZENDING! 🥂"),
        new FunCommandDefinition("!slap", "* {USER} slaat {TARGET} met een grote forel om de oren! 🐟 *")
    };

    /// <summary>
    /// This must stay after Commands, because static initializers run in textual order and placing
    /// it earlier would read a null Commands.
    /// </summary>
    private static readonly Dictionary<string, FunCommandDefinition> ByCommand = Commands.ToDictionary(x => x.Command, StringComparer.OrdinalIgnoreCase);

    public static bool TryExpand(string rawText, string senderName, out string expanded, string? stableKey = null)
    {
        // expanded starts as the raw text, so a caller that gets false still holds the original
        // message.
        expanded = rawText ?? string.Empty;
        var trimmed = (rawText ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed[0] != '!')
            return false;

        // Only a space separates command from target, so "!topper Piet" gives command !topper and
        // target Piet, matched ignoring case. A tab keeps everything in the command, and the
        // lookup then fails.
        var separator = trimmed.IndexOf(' ');
        var command = separator < 0 ? trimmed : trimmed[..separator];
        if (!ByCommand.TryGetValue(command, out var definition))
            return false;

        var target = separator < 0 ? string.Empty : trimmed[(separator + 1)..].Trim();
        // An empty target becomes iedereen, so {TARGET} is never blank after TryExpand.
        if (target.Length == 0)
            target = "iedereen";

        // The default seed joins sender and trimmed text with a newline. Jan sending !match Piet
        // twice therefore gets the same percentage both times, while another sender or target
        // usually gets a different one.
        expanded = ExpandTemplate(definition.Template, senderName, target, randomize: true, stableKey: stableKey ?? senderName + "\n" + trimmed);
        return true;
    }

    public static string ExpandTemplate(string template, string senderName, string target, bool randomize, string? stableKey = null)
    {
        // {USER} and {TARGET} are filled first, and blank names fall back to Iemand and iedereen.
        var text = (template ?? string.Empty)
            .Replace("{USER}", string.IsNullOrWhiteSpace(senderName) ? "Iemand" : senderName, StringComparison.Ordinal)
            .Replace("{TARGET}", string.IsNullOrWhiteSpace(target) ? "iedereen" : target, StringComparison.Ordinal);

        // Without a stableKey the seed is the text after name substitution, so the numbers still
        // depend on sender and target.
        var seed = stableKey ?? text;
        // The suffixes #1 and #2 give the two placeholders separate hashes from one seed. With
        // randomize off they are the fixed 50 and 75 that Preview shows.
        var random1 = randomize ? StablePercent(seed + "#1") : 50;
        var random2 = randomize ? StablePercent(seed + "#2") : 75;
        return text
            .Replace("{RANDOM1}", random1.ToString(), StringComparison.Ordinal)
            .Replace("{RANDOM2}", random2.ToString(), StringComparison.Ordinal);
    }

    /// <summary>
    /// This is 32-bit FNV-1a over the UTF-16 chars: each char is XORed into the hash, then
    /// multiplied by the prime, and overflow wraps inside the unchecked block. Unlike
    /// string.GetHashCode, which .NET randomizes per process, the result is the same on every run.
    /// </summary>
    private static int StablePercent(string value)
    {
        unchecked
        {
            const int fnvOffset = unchecked((int)2166136261);
            const int fnvPrime = 16777619;
            var hash = fnvOffset;
            foreach (var ch in value ?? string.Empty)
            {
                hash ^= ch;
                hash *= fnvPrime;
            }
            // Reinterpreting the hash as uint avoids a negative remainder, and modulo 101 yields 0
            // to 100 inclusive; for example, a hash of 205 gives 3.
            return (int)((uint)hash % 101u);
        }
    }

    public static FunCommandDefinition? Find(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;
        // Find trims before the case-insensitive lookup, so " !TY " finds !ty. It does not split
        // off a target, so "!ty Piet" returns null.
        return ByCommand.TryGetValue(command.Trim(), out var definition) ? definition : null;
    }
}
