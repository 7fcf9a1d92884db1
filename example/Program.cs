// The example host's start: builds the world, loads the plug-in, then reads command lines from stdin.
static class Program
{
    static void Main()
    {
        Host.Start();
        string line;
        while ((line = System.Console.ReadLine()) != null) Host.Line(line);
    }
}
