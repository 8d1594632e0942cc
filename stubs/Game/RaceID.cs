// Stand-in for the game's GameLibrary.RaceID. Gnome, Alpaca, Yak and Emu keep the game's numbers
// (0, 2, 3 and 4), which the editor's Debug button lists.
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
