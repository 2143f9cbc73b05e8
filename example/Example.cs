// Example of the update client: brings a folder up to date from an update service and starts the application.
// Usage: Example.exe <UpdateUrl> <AppId> <debug> <folder>
using System;
using BrariVia.Update;

namespace BrariVia.Update.Example
{
    public static class Example
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example.exe <UpdateUrl> <AppId> <debug> <folder>");
                return 2;
            }
            UpdateClient client = new UpdateClient(args[0]);
            client.OnUpdate += (sender, message) => Console.WriteLine("Update: " + message);
            client.OnDebugInfo += (sender, message) => Console.WriteLine("Debug: " + message);
            client.OnDownloadFile += (sender, percent, totalSize) => Console.WriteLine("Download: {0:0}% of {1} bytes", percent, totalSize);
            client.OnFinishFiles += (sender, updatedFiles) => Console.WriteLine("Files updated: " + updatedFiles);
            bool done = client.Check(int.Parse(args[1]), args[2], args[3], true);
            Console.WriteLine("Check returned " + done);
            return done ? 0 : 1;
        }
    }
}
