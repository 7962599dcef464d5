// Stand-in for the processing centre (a server that commands the terminal): written in issue 4.
namespace ProcessingServer
{
    public static class Program
    {
        public static int Main(string[] args) => 1;
    }
}
