/*
 * Lists three moderation actions: a kick, or a kick with a timed or permanent ban.
 */
namespace NorvoNia.IrcClient;

public enum ModerationActionKind
{
    Kick,
    TimedBanKick,
    PermanentBanKick
}
