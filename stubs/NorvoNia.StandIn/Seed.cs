// Stand-in for the NorvoNia servers: the seed data (accounts, library, Top 1000, GIFs) that every answer starts from.
namespace NorvoNia.StandIn;

internal static class Seed
{
    // Name, password, role (owner|dj|moderator|vip|member), level, chats, requests, vote balance.
    public static readonly (string Name, string Password, string Role, int Level, int Chats, int Requests, int Balance)[] Accounts =
    [
        ("Nora", "eigenaar123", "owner", 120, 5200, 40, 1000),
        ("DjMarco", "draaien123", "dj", 80, 2600, 12, 1000),
        ("Mila", "modereren123", "moderator", 60, 900, 70, 1000),
        ("Vera", "luisteren123", "vip", 35, 300, 95, 1000),
        ("Sam", "luisteren123", "member", 12, 150, 5, 1000),
        ("Lotte", "luisteren123", "member", 5, 20, 30, 1000),
    ];

    // Request library, the Top 1000's songs among them: id, artist, title, year, language (the VS section), active.
    public static readonly (int Id, string Artist, string Title, int Year, string Language, bool Active)[] Library =
    [
        (101, "Anouk", "Nobody's Wife", 1997, "EN", true),
        (102, "Golden Earring", "Radar Love", 1973, "EN", true),
        (103, "Doe Maar", "Is Dit Alles", 1982, "NL", true),
        (104, "BLØF", "Zoutelande", 2017, "NL", true),
        (105, "Racoon", "Oceans", 2013, "EN", true),
        (106, "Normaal", "Oerend Hard", 1981, "NL", false),
        (107, "De Dijk", "Als Het Golft", 1994, "NL", true),
        (108, "Queen", "Bohemian Rhapsody", 1975, "EN", true),
        (109, "Eagles", "Hotel California", 1977, "EN", true),
        (110, "Led Zeppelin", "Stairway To Heaven", 1971, "EN", true),
        (111, "Boudewijn de Groot", "Avond", 1997, "NL", true),
        (112, "Pink Floyd", "Wish You Were Here", 1975, "EN", true),
    ];

    // Top 1000 in last year's order: library song id, points.
    public static readonly (int Id, int Points)[] Top1000 =
    [
        (108, 5400), (109, 5100), (110, 5150), (111, 4800), (112, 4650), (102, 4000),
    ];

    public static readonly (string Id, string Title)[] Gifs =
    [
        ("dAnsKat01", "Dansende kat"), ("aPplaus02", "Applaus"), ("zWaai03", "Zwaaien hallo"),
        ("lAch04", "Lachen"), ("dJplaat05", "DJ draait plaat"), ("gItaar06", "Gitaar solo"),
        ("kOptel07", "Koptelefoon muziek"), ("dAnsfeest08", "Dansfeest"), ("hArtjes09", "Hartjes"),
        ("dUim10", "Duim omhoog"),
    ];

    public const string Topic = "Welkom op NorvoNia · verzoekjes via de Verzoekjes-tab";
}
