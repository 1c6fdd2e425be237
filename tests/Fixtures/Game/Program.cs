/*
 * Exits 0 when Used.Value gives 42; the uncalled Missing references members some tests delete from
 * Lib.
 */
using Lib;

namespace Game;

public static class Program
{
    public static int Main()
    {
        new Native();
        return new Used().Value() == 42 ? 0 : 1;
    }

    static void Missing()
    {
        MissingType.Run();
        MissingType.Run();
        Used.Gone();
        Used.Gone();
    }
}
