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

    // Request library: id, artist, title, active.
    public static readonly (int Id, string Artist, string Title, bool Active)[] Library =
    [
        (101, "Anouk", "Nobody's Wife", true),
        (102, "Golden Earring", "Radar Love", true),
        (103, "Doe Maar", "Is Dit Alles", true),
        (104, "BLØF", "Zoutelande", true),
        (105, "Racoon", "Oceans", true),
        (106, "Normaal", "Oerend Hard", false),
        (107, "De Dijk", "Als Het Golft", true),
    ];

    // Top 1000 in last year's order: id, artist, title, year, points.
    public static readonly (int Id, string Artist, string Title, int Year, int Points)[] Top1000 =
    [
        (201, "Queen", "Bohemian Rhapsody", 1975, 5400),
        (202, "Eagles", "Hotel California", 1977, 5100),
        (203, "Led Zeppelin", "Stairway To Heaven", 1971, 5150),
        (204, "Boudewijn de Groot", "Avond", 1997, 4800),
        (205, "Pink Floyd", "Wish You Were Here", 1975, 4650),
        (206, "Golden Earring", "Radar Love", 1973, 4300),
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
