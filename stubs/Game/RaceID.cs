// Stand-in for the game's GameLibrary.RaceID. The numbers of Gnome, Alpaca, Yak and Emu are the ones
// that the editor's Debug button lists and that Convert Animals casts.
namespace GameLibrary
{
    public enum RaceID
    {
        Gnome = 0,
        GnomeMerchant = 1,
        Alpaca = 2,
        Yak = 3,
        Emu = 4,
        Bear,
        Beetle,
        BeetleCocoon,
        BlueOgre,
        Goblin,
        Golem,
        HoneyBadger,
        Mant,
        MonitorLizard,
        Ogre,
        Skeleton,
        Spider,
        Zombie
    }
}
