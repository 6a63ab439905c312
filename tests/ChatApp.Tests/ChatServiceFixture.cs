/*
 * Runs the ChatService assembly's entry point on a background thread, with --urls set to the
 * scheme, host and port from appconfig.json and PUSHER_HOST set to that host and port, then polls
 * FSession/logout every 100 ms until it answers with success.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;

namespace ChatApp.Tests
{
    /// <summary>
    /// Starts the stand-in service of stubs/ChatService in this process, on the address that the
    /// copied appconfig.json names, and points the Pusher stand-ins at it.
    /// </summary>
    public class ChatServiceFixture
    {
        public ChatServiceFixture()
        {
            dynamic config = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText("appconfig.json"));
            var url = new Uri(config.chatServiceUrl.ToString());
            // The Pusher stubs read this variable each time they connect or trigger, so it only
            // has to be set before the first test does either.
            Environment.SetEnvironmentVariable("PUSHER_HOST", url.Authority);

            MethodInfo main = Assembly.Load("ChatService").EntryPoint;
            var args = new[] { "--urls", url.GetLeftPart(UriPartial.Authority) };
            // As a background thread, the running server does not keep the test process alive once
            // the tests end.
            new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true }.Start();

            using (var client = new HttpClient())
            {
                // Attempts 0 to 99 are caught and retried; the exception from attempt 100, after
                // about ten seconds of waiting, escapes the filter and the fixture fails.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        client.GetAsync(new Uri(url, "FSession/logout")).Result.EnsureSuccessStatusCode();
                        return;
                    }
                    catch (Exception) when (attempt < 100)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
