/*
 * Builds a UnityDriver from the arguments and returns its RunDriver result as the exit code.
 */
namespace UnityLinker;

public static class Program
{
    public static int Main(string[] args) => new UnityDriver(args).RunDriver();
}
