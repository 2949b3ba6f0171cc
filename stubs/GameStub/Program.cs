// Stand-in for a RENSAVIA game. The real game is a Unity player, an engine program that is not
// rebuilt here. Started the way the launcher starts the game, it connects to the pipe named after
// -launcher-pipe, reads the access token line, answers OK for a non-blank token and NO_TOKEN
// otherwise, prints the arguments it got and whether a token came, and exits.
using System.IO.Pipes;

namespace GameStub;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.WriteLine("arguments: " + string.Join(" ", args));
        var index = Array.IndexOf(args, "-launcher-pipe");
        if (index < 0 || index + 1 >= args.Length)
        {
            Console.WriteLine("token: none (no -launcher-pipe argument)");
            return 2;
        }

        using var pipe = new NamedPipeClientStream(".", args[index + 1], PipeDirection.InOut);
        pipe.Connect(10_000);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        var received = !string.IsNullOrWhiteSpace(reader.ReadLine());
        writer.WriteLine(received ? "OK" : "NO_TOKEN");
        Console.WriteLine(received ? "token: received" : "token: none");
        return received ? 0 : 1;
    }
}
