/*
 * Four actions; Install has value zero, the enum's default.
 */
namespace GaldaDex.Services;

public enum ClientPrimaryAction
{
    Install,
    Update,
    Repair,
    Play
}
