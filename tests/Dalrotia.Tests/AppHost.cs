/*
 * Starts the app's console host as a child dotnet process, with standard input and output
 * redirected, and stores every printed line in a queue. Tests drive the app by typing lines into
 * its input. They wait by polling that queue. Call wraps a page message in a postMessage command
 * with a rising id and waits for the line that carries that id. Dispose kills the process and its
 * children if the test has not already made it exit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalrotia.Tests
{
    /// <summary>
    /// The app as a person runs it: its console host, with typed commands and printed lines.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        private readonly Process process;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private int nextId;

        public AppHost(string arguments = "", bool sandboxed = false)
        {
            // The app is run from the solution root that Backend finds, so the build output must
            // already exist before any test starts it.
            var start = new ProcessStartInfo("dotnet", $"{Backend.Root}/DalrotiaAppHostOSX/bin/Debug/net10.0/DalrotiaAppHostOSX.dll {arguments}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Setting the container variable is what makes the app report itself as sandboxed in
            // the sandbox test.
            if (sandboxed)
                start.Environment["APP_SANDBOX_CONTAINER_ID"] = "test";
            process = Process.Start(start);
            // Data is null once output ends, so end of stream is recorded as the line "(exit)"
            // instead of a null that Contains would throw on.
            process.OutputDataReceived += (s, e) => lines.Enqueue(e.Data ?? "(exit)");
            process.BeginOutputReadLine();
        }

        public int Id => process.Id;

        public void Type(string line) => process.StandardInput.WriteLine(line);

        public Task<string> Call(string method, JToken parameters = null)
        {
            // Ids start at 1 for each host. The trailing comma in the awaited fragment keeps id 1
            // from matching the reply to id 10: "id":10, does not contain "id":1, because a 0
            // follows the 1.
            var id = ++nextId;
            Type($"MacAppController.postMessage {new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString(Newtonsoft.Json.Formatting.None)}");
            return WaitFor($"\"id\":{id},");
        }

        /// <summary>
        /// Polls the whole queue, so it returns the first matching line ever printed. A line
        /// printed before this call satisfies it too. The test fails by assertion once the given
        /// seconds pass.
        /// </summary>
        public async Task<string> WaitFor(string fragment, int seconds = 20)
        {
            await Backend.Until(() => lines.Any(l => l.Contains(fragment)), seconds);
            return lines.First(l => l.Contains(fragment));
        }

        public int Count(string fragment) => lines.Count(l => l.Contains(fragment));

        public string Output => string.Join("\n", lines);

        public bool HasExited(int seconds) => process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            // Kill(true) also ends the process tree, so nothing started by the app outlives the
            // test.
            if (!process.HasExited)
                process.Kill(true);
        }
    }
}
