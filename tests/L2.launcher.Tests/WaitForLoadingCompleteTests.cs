/*
 * Exercises the WaitForLoadingComplete extension on WebClient against a local HttpListener. The
 * constructor starts the listener on a free loopback port. Each test answers one request from a
 * background task, awaits the download within a ten-second bound, and then checks either the saved
 * bytes or the Cancelled flag. Dispose closes the listener and deletes the temporary target file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace L2.launcher.Tests
{
    /// <summary>
    /// WebClientExtensions.WaitForLoadingComplete: на нём стоят проверка файлов, загрузка клиента и отмена
    /// </summary>
    public class WaitForLoadingCompleteTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        /// <summary>
        /// GetTempFileName creates an empty file, and each download writes into it.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public WaitForLoadingCompleteTests()
        {
            /* Свободный порт на 127.0.0.1 */
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the OS pick a free port, which is read back and released so
            // that HttpListener can take it.
            tcp.Start();
            prefix = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            listener.Prefixes.Add(prefix);
            listener.Start();
        }

        [Fact]
        public async Task SavesServedFile()
        {
            byte[] body = Encoding.UTF8.GetBytes("содержимое файла игры");
            _ = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });

            using (var client = new WebClient())
                await Bounded(client.WaitForLoadingComplete(new Uri(prefix + "updates/system/l2.ini"), file));

            Assert.Equal(body, File.ReadAllBytes(file));
        }

        [Fact]
        public async Task CompletesWhenCancelledThroughToken()
        {
            /* Сервер отдаёт начало файла и замолкает */
            _ = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                // The response declares 1 MiB (1 << 20 bytes) but sends only 1024, so the download
                // can end only through cancellation.
                ctx.Response.ContentLength64 = 1 << 20;
                ctx.Response.OutputStream.Write(new byte[1024], 0, 1024);
                ctx.Response.OutputStream.Flush();
            });

            /* Отмена как в LoadXml: токен вызывает CancelAsync */
            using (var cts = new CancellationTokenSource())
            using (var client = new WebClient())
            using (cts.Token.Register(client.CancelAsync))
            {
                bool cancelled = false;
                client.DownloadFileCompleted += (s, e) => cancelled = e.Cancelled;
                // The first progress event cancels the token, and the registration above turns
                // that into CancelAsync.
                client.DownloadProgressChanged += (s, e) => cts.Cancel();
                await Bounded(client.WaitForLoadingComplete(new Uri(prefix + "client.zip"), file));
                Assert.True(cancelled);
            }
        }

        /* Ожидание с ограничением, чтобы зависание провалило тест */
        private static async Task Bounded(Task task)
        {
            // The assertion holds only if the awaited task finishes before the ten-second delay,
            // so a hang fails the test instead of blocking it.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))));
        }

        public void Dispose()
        {
            listener.Close();
            File.Delete(file);
        }
    }
}
