/*
 * Runs a small static file server: the constructor binds the localhost prefix, starts the
 * HttpListener and sets the async listen loop going. The loop hands each accepted request to
 * serve, which maps the URL path onto a file under rootPath and writes the file's bytes back. Stop
 * closes the listener, which makes the pending GetContextAsync fail and so ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Serves the files of one folder at http://localhost:port/ from construction on; "/" gives
    /// index.html and a missing file gives 404. The constructor throws when the port cannot be
    /// taken, so Form1 can retry.
    /// </summary>
    public class HttpServer
    {
        private readonly string rootPath;
        private readonly HttpListener listener = new HttpListener();

        public HttpServer(string path, int port)
        {
            this.rootPath = path;
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            // Not awaited: the constructor returns once the loop reaches its first wait for a
            // request, and the loop then runs on continuations.
            _ = this.listen();
        }

        public void Stop()
        {
            listener.Stop();
            listener.Close();
        }

        private async Task listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends the pending wait.
                    return;
                }
                // serve is synchronous, so requests are handled one at a time, and the next is not
                // taken until this response is closed.
                serve(context);
            }
        }

        private void serve(HttpListenerContext context)
        {
            try
            {
                // For a request to /docs/a%20b.txt, AbsolutePath gives /docs/a%20b.txt, unescaping
                // gives /docs/a b.txt and trimming gives docs/a b.txt, which is then combined with
                // rootPath below.
                string relativePath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                if (relativePath.Length == 0)
                {
                    relativePath = "index.html";
                }
                string filePath = Path.Combine(rootPath, relativePath);

                if (File.Exists(filePath))
                {
                    byte[] content = File.ReadAllBytes(filePath);
                    context.Response.ContentType = MimeMapping.GetMimeMapping(filePath);
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("Failed to serve " + context.Request.Url + " with error: " + ex.Message);
                context.Response.StatusCode = 500;
            }
            finally
            {
                // Runs after a 200, a 404 and a 500 alike, so every request gets its response
                // ended.
                context.Response.Close();
            }
        }
    }
}
