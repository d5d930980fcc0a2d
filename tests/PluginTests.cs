/*
 * Tests drive the plug-in as both the host and a browser extension would. The fixture builds the
 * plug-in through PluginRegistrator with a new ServiceRegistry, resolves its document retriever
 * and status provider, and opens one WebSocket to its local server. Send pushes JSON text
 * messages, adds a numbered marker message for process id -1, and polls GetDocument until that
 * marker's title shows up. xUnit shares one fixture across the class and the plug-in keeps its
 * state, so each test uses its own process ids or names.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Plugins.Socket.Tests
{
    // The plug-in as the host creates it, once: its server is never stopped and its caches are static.
    public class PluginFixture
    {
        private readonly IDocumentRetreiver retreiver;
        private readonly IApplicationStatusProvider statusProvider;
        private readonly ClientWebSocket socket;
        /// <summary>
        /// Counts Send calls so that each marker title is unique ("sent 1", "sent 2", ...) and a
        /// marker left by an earlier call can't end the wait.
        /// </summary>
        private int sent;

        public Uri Address { get; private set; }

        public PluginFixture()
        {
            var registry = new ServiceRegistry();
            new PluginRegistrator(registry);
            retreiver = registry.Resolve<IDocumentRetreiver>();
            statusProvider = registry.Resolve<IApplicationStatusProvider>();

            // Tries ports 3000, 3001 and 3002 in turn and stops once socket is set. The filter
            // swallows connect failures only below 3002, so a failure on 3002 propagates and the
            // fixture fails.
            for (var port = 3000; socket == null; port++)
            {
                var client = new ClientWebSocket();
                // Connects with an extension-style origin; the first test shows that a web page
                // origin is refused.
                client.Options.SetRequestHeader("Origin", "moz-extension://plugin-tests");
                Address = new Uri("ws://127.0.0.1:" + port + "/document");
                try
                {
                    // Wait wraps a connect failure in AggregateException, which is the type the
                    // catch filter expects.
                    client.ConnectAsync(Address, CancellationToken.None).Wait();
                    socket = client;
                }
                catch (AggregateException) when (port < 3002)
                {
                }
            }
        }

        public DocumentInfo GetDocument(string processName, int processId)
        {
            return retreiver.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });
        }

        public ApplicationStatus? GetStatus(string processName, int processId)
        {
            return statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, IntPtr.Zero);
        }

        // Sends the messages as a browser extension does, then waits until the plug-in has taken one more sent after them.
        public void Send(params string[] messages)
        {
            // Pre-increment makes the first marker title "sent 1".
            var title = "sent " + ++sent;
            // The marker goes last, after the given messages, all over the same socket, with
            // ProcessId -1 and its title carried in Title.
            foreach (var message in messages.Append("{\"ProcessId\":-1,\"Url\":\"https://x.example/\",\"Title\":\"" + title + "\"}"))
                socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

            var watch = Stopwatch.StartNew();
            // The null-conditional covers the case where no document exists yet for -1. The loop
            // polls every 10 ms and fails the test after 5 seconds.
            while (GetDocument("", -1)?.Title != title)
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "The plug-in took no message.");
                Thread.Sleep(10);
            }
        }
    }

    public class PluginTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture plugin;

        public PluginTests(PluginFixture plugin)
        {
            this.plugin = plugin;
        }

        [Fact]
        public void MessageForProcessIdGivesThatProcessItsDocument()
        {
            plugin.Send("{\"ProcessName\":\"browsercore\",\"ProcessId\":1,\"DocumentType\":\"Url\",\"Document\":\"https://a.example/x\",\"Title\":\"A\"}");

            var document = plugin.GetDocument("browsercore", 1);
            // For a Url document given as a full address, both the name and the group equal that
            // address.
            Assert.Equal(("Url", "https://a.example/x", "https://a.example/x", "A"), (document.DocumentType, document.DocumentName, document.DocumentGroupName, document.Title));

            var page = new ClientWebSocket();
            page.Options.SetRequestHeader("Origin", "https://a.example");
            // The plug-in refuses a page origin; Wait surfaces that refusal as AggregateException.
            Assert.Throws<AggregateException>(() => page.ConnectAsync(plugin.Address, CancellationToken.None).Wait());
        }

        [Fact]
        public void PrivateMessageGivesPrivateAndOthersActive()
        {
            // Process 2 is marked IsPrivate and process 3 is not.
            plugin.Send("{\"ProcessId\":2,\"Url\":\"https://a.example/\",\"IsPrivate\":true}", "{\"ProcessId\":3,\"Url\":\"https://a.example/\"}");

            Assert.Equal(ApplicationStatus.Private, plugin.GetStatus("", 2));
            Assert.Equal(ApplicationStatus.Active, plugin.GetStatus("", 3));
            // Process 4 was never sent, so it has no document but still counts as Active.
            Assert.Null(plugin.GetDocument("nothing", 4));
            Assert.Equal(ApplicationStatus.Active, plugin.GetStatus("nothing", 4));
        }

        [Theory]
        [InlineData(10, "\"DocumentType\":\"Url\",\"Document\":\"a.example/x\"", "Url http://a.example/x http://a.example/x")]
        [InlineData(11, "\"DocumentType\":\"App\",\"Document\":\"https://b.example/app\"", "App https://b.example/app b.example")]
        [InlineData(12, "\"Url\":\"https://a.example/x/\"", "Url https://a.example/x/ https://a.example/x/")]
        [InlineData(15, "\"DocumentType\":\"Local\",\"Document\":\"/home/a/notes.txt\"", "Local /home/a/notes.txt notes.txt")]
        [InlineData(13, "\"DocumentType\":\"Url\",\"Document\":\"https://a.example/x\",\"DocumentName\":\"N\",\"DocumentGroup\":\"G\"", "Url N G")]
        [InlineData(14, "\"DocumentType\":\"Url\",\"Document\":\"no web address\"", null)]
        public void DocumentTypeGivesNameAndGroup(int processId, string fields, string expected)
        {
            plugin.Send("{\"ProcessId\":" + processId + "," + fields + "}");

            var document = plugin.GetDocument("", processId);
            Assert.Equal(expected, document == null ? null : document.DocumentType + " " + document.DocumentName + " " + document.DocumentGroupName);
        }

        [Fact]
        public void MessageWithNoProcessIdIsFoundByProcessName()
        {
            // The two messages without a ProcessId are keyed only by name; the third carries id
            // 20.
            plugin.Send(
                "{\"ProcessName\":\"Editor\",\"Url\":\"https://a.example/notes\"}",
                "{\"ProcessName\":\"browsercore\",\"Url\":\"https://a.example/b\"}",
                "{\"ProcessName\":\"Editor\",\"ProcessId\":20,\"Url\":\"https://a.example/todo\"}");

            // Id 21 matches no message, so the lookup falls back to the name, and EDITOR finds
            // Editor regardless of case.
            Assert.Equal("https://a.example/notes", plugin.GetDocument("EDITOR", 21).DocumentName);
            // browsercore64 finds the message named browsercore, so an exact name match is not
            // required.
            Assert.Equal("https://a.example/b", plugin.GetDocument("browsercore64", 22).DocumentName);
            Assert.Equal("https://a.example/todo", plugin.GetDocument("editor", 20).DocumentName);
        }
    }
}
