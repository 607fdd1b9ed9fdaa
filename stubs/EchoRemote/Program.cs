// Stand-in for the remote-desktop client: says where it runs from and exits.
using System;

internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("EchoRemote running from " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
