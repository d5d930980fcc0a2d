/*
 * Receives document reports from browser extensions over a local WebSocket and answers tracker
 * queries about which document a process shows and whether it is private. DocumentExtension parses
 * each JSON message and stores it in one of two static caches. Messages that carry a process id
 * are keyed by that id, and the rest by lowercase process name. GetDocument and IsPrivate look in
 * the id cache first and then in the name cache. The constructor must run before any lookup,
 * because it creates the caches and starts the listener, which it retries every five minutes until
 * a port binds.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.IO;
using Finkit.ManicTime.Shared.Helpers;

namespace Plugins.Socket
{
    public class BrowserMessage
    {
        public string ProcessName { get; set; }

        public int? ProcessId { get; set; }

        public string Title { get; set; }

        public bool? IsPrivate { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// When this is null, the document is taken from Url; "Url", "App" and "Local" are the
        /// types that get special handling.
        /// </summary>
        public string DocumentType { get; set; }

        public string Document { get; set; }

        public string DocumentName { get; set; }

        public string DocumentGroup { get; set; }
    }

    public class DocumentSocketServer
    {
        /// <summary>
        /// Static so that DocumentExtension instances can write into the caches; each constructor
        /// call replaces both caches.
        /// </summary>
        public static LruCache<int, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        /// <summary>
        /// Lookup names are mapped before searching, so a tracked "browsercore64" finds messages
        /// reported as "browsercore"; names not listed are used as they are.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>()
        {
            { "browsercore", "browsercore" },
            { "browsercore64", "browsercore" },
        };

        private int startPort = 3000;
        private WebSocketServer server;

        public DocumentSocketServer()
        {
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, TimeSpan.FromMinutes(10));
            DocumentCacheById = new LruCache<int, BrowserMessage>(null, TimeSpan.FromMinutes(10));

            // Retries the listener in case no port could be bound at startup; StartServer returns
            // at once when a server already exists.
            var timer = new Timer
            {
                Interval = 5 * 60 * 1000,
                AutoReset = true
            };
            timer.Elapsed += OnTimer;
            timer.Start();

            StartServer();
        }


        public static DocumentInfo GetDocument(string processName, int processId)
        {
            var message = GetMessage(processName, processId);
            if (message == null)
                return null;

            return GetDocument(message);
        }

        /// <summary>
        /// Values sent by the extension are preferred over derived ones; a null name yields no
        /// document.
        /// </summary>
        private static DocumentInfo GetDocument(BrowserMessage message)
        {
            if (message.DocumentType == null)
                return GetDocumentFromUrl(message);

            var documentType = message.DocumentType;

            var documentName = message.DocumentName ?? GetDocumentName(message.Document, documentType);
            if (documentName == null)
                return null;

            var documentGroupName = message.DocumentGroup ?? GetDocumentGroupName(documentName, documentType);

            return new DocumentInfo
            {
                DocumentGroupName = documentGroupName,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = message.Title
            };
        }

        /// <summary>
        /// Treats the page address as a "Url" document; the recursion stops after one step because
        /// DocumentType is then set. This writes into the message passed in.
        /// </summary>
        private static DocumentInfo GetDocumentFromUrl(BrowserMessage message)
        {
            message.Document = message.Url;
            message.DocumentType = "Url";
            return GetDocument(message);
        }

        /// <summary>
        /// Only "Url" documents are normalized; a string that UrlHelper.ExtractUrl can't parse
        /// gives null, so GetDocument returns null.
        /// </summary>
        private static string GetDocumentName(string document, string documentType)
        {
            if (documentType != "Url")
                return document;

            var uri = UrlHelper.ExtractUrl(document);
            if (uri == null)
                return null;

            return uri.ToString();
        }

        private static string GetDocumentGroupName(string documentName, string documentType)
        {
            if (documentType == "App")
            {
                var uri = UrlHelper.ExtractUrl(documentName);
                if (uri == null)
                    return null;

                return uri.Host;
            }

            if (documentType == "Local")
                return Path.GetFileName(documentName);

            return documentName;
        }

        /// <summary>
        /// A missing message and an unset flag both count as not private.
        /// </summary>
        public static bool IsPrivate(string processName, int processId)
        {
            var message = GetMessage(processName, processId);
            if (message != null)
            {
                if (message.IsPrivate != null)
                    return message.IsPrivate.Value;

                return false;
            }

            return false;
        }

        private static BrowserMessage GetMessage(string processName, int processId)
        {
            // An entry for this process id wins over any report for the process name.
            var message = DocumentCacheById.GetValueOrDefault(processId);
            
            if (message == null)
            {
                // The name is lowercased because OnMessage stores names lowercased; the map is
                // applied only on lookup.
                var name = _mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower();
                message = DocumentCacheByProcessName.GetValueOrDefault(name);
            }

            return message;
        }
        
        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            StartServer();
        }

        private void StartServer()
        {
            if (server != null)
                return;

            // Tries ports 3000, 3001 and 3002 in order; a failure clears server so the next port,
            // or the next timer tick, can try.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    server = new WebSocketServer("ws://127.0.0.1:" + (startPort + i));
                    server.Log.Level = LogLevel.Debug;
                    // Every library log line, debug included, goes to the application log as an
                    // error.
                    server.Log.Output = (data, s) => ApplicationLog.WriteError(new Exception(data.ToString()));
                    server.AddWebSocketService<DocumentExtension>("/document");
                    server.Start();
                    ApplicationLog.WriteInfo("[DocumentSocket] Starting server on port: " + (startPort + i));
                    break;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    server = null;
                }
            }
        }
    }

    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            IgnoreExtensions = true;
            OriginValidator = origin => origin == null || origin.Split("://")[0].EndsWith("-extension");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
            // A message with a process id updates only the id cache, not the name cache.
            if (message.ProcessId == null)
            {
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
                return;
            }
            
            DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
        }
    }
}
