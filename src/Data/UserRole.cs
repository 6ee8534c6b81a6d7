namespace VelteDor.Shared.Protocol;

/// <summary>
/// A player's rank on this server, stored as its number. Player and Banned sit below 12; the
/// staff ranks start at 12, which is what a world wipe keeps.
/// </summary>
public enum UserRole
{
    Player = 0,
    Banned = 1,
    Moderator = 12,
    Builder = 13,
    Curator = 14,
    Compliance = 15,
    Admin = 20,
    Owner = 30,
    Developer = 40,
}
