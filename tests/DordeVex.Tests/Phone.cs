/*
 * Helpers the app tests act through. Start runs the app as a new process on a fresh Device: the
 * isolated store is wiped unless kept, and the static ProgramData instance is cleared so no state
 * stays in memory. The extension methods turn common actions and reads into single calls. Serve
 * gives a loopback web server for pages whose content type matters. Test parallelization is turned
 * off for the whole assembly because all tests share the static ProgramData and the one store.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using EldeFen;
using Microsoft.Phone.Shell;
using WindowsPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordeVex.Tests
{
    internal static class Phone
    {
        /// <summary>
        /// The current tab of whichever ProgramData is current, read afresh on each access.
        /// </summary>
        internal static Browser Tab => ProgramData.Current.CurrentBrowser;

        // DordeVex started as the phone starts it, in a new process: a phone's storage is wiped unless kept.
        internal static Device Start(bool keepStorage = false, bool tombstoned = false, bool paid = false)
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!keepStorage)
            {
                // The names are copied to a list first, so files are not deleted while the store's
                // listing is still being walked.
                store.GetFileNames().ToList().ForEach(store.DeleteFile);
            }
            // Clears the private static instance, so data from an earlier start survives only
            // through what the store kept.
            typeof(ProgramData).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Device phone = new Device { Paid = paid };
            // The app is built through a factory so that Boot can create it inside the device, as
            // either a fresh or a tombstoned start.
            phone.Boot(() => new App(), tombstoned);
            return phone;
        }

        // Started on a new phone, past the how-to page of the first run.
        internal static Device Ready()
        {
            Device phone = Start();
            phone.Tap("FinishButton");
            return phone;
        }

        internal static void Go(this Device phone, string address)
        {
            phone.Type("UrlTextBox", address);
            phone.Key(Key.Enter);
        }

        /// <summary>
        /// The address box is a composite control, so its text is read from the first TextBox in
        /// its visual tree.
        /// </summary>
        internal static string Address(this Device phone) => Device.Tree(phone.Find("UrlTextBox")).OfType<TextBox>().First().Text;

        internal static string Menu(this Device phone, int index) => ((ApplicationBarMenuItem)phone.Page.ApplicationBar.MenuItems[index]).Text;

        // A web server on loopback: the answer gives each path its content type and body.
        internal static HttpListener Serve(Func<string, (string Type, byte[] Body)> answer, out string address)
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped at once so
            // the HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add(address);
            server.Start();
            // Answers requests in the background until the caller disposes the listener.
            Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = await server.GetContextAsync();
                    (string type, byte[] body) = answer(context.Request.Url.AbsolutePath);
                    context.Response.ContentType = type;
                    // HEAD requests get only the content type, so the app can check a link's type
                    // without a body.
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        // A null body from the answer falls back to an empty HTML page.
                        context.Response.OutputStream.Write(body ?? Encoding.UTF8.GetBytes("<html></html>"));
                    }
                    context.Response.Close();
                }
            });
            return server;
        }
    }
}
