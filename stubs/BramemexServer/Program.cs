// Part of the stand-in for the shop's cloud server: the command-line entry.
namespace Bramemex.Server;

public static class Program
{
    /// <summary>Listens on http://127.0.0.1:5080 unless <c>--urls</c> (or ASPNETCORE_URLS) says otherwise.</summary>
    public static void Main(string[] args) => StandIn.Create(StandIn.DefaultUrl, args).Run();
}
