// Stand-in for the image service that turns a page's icon into a PNG (a server that can't be had here). It answers
// IconToBitmap as the client's BasicHttpBinding speaks it (SOAP 1.1 over HTTP), on a loopback port of its own: it
// fetches the icon from the address it is given, decodes it with SkiaSharp, keeps it as a PNG served under
// Bitmap/<name>.png and answers the name; a fetch or decode that fails answers a SOAP fault.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using SkiaSharp;

namespace ImageService
{
    public class ImageServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Service = "http://tempuri.org/";
        private static readonly HttpClient Http = new HttpClient();
        private readonly ConcurrentDictionary<string, byte[]> bitmaps = new ConcurrentDictionary<string, byte[]>();
        private readonly HttpListener listener = new HttpListener();

        public ImageServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }

        public string ServiceAddress => Address + "ImageService.svc";

        public void Dispose() => listener.Close();

        private async Task Serve()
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
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string path = context.Request.Url.AbsolutePath;
            byte[] body = new byte[0];
            if (context.Request.HttpMethod == "POST")
            {
                XElement reply;
                try
                {
                    string iconUrl = XDocument.Load(context.Request.InputStream).Descendants(Service + "iconUrl").First().Value;
                    reply = new XElement(Service + "IconToBitmapResponse", new XElement(Service + "IconToBitmapResult", await IconToBitmap(iconUrl)));
                }
                catch (Exception e)
                {
                    response.StatusCode = 500;
                    reply = new XElement(Soap + "Fault", new XElement("faultcode", "s:Server"), new XElement("faultstring", e.Message));
                }
                XElement envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", reply));
                body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
                response.ContentType = "text/xml; charset=utf-8";
            }
            else if (path.StartsWith("/Bitmap/") && bitmaps.TryGetValue(path.Substring("/Bitmap/".Length), out body))
            {
                response.ContentType = "image/png";
            }
            else
            {
                response.StatusCode = 404;
            }
            response.OutputStream.Write(body);
            response.Close();
        }

        private async Task<string> IconToBitmap(string iconUrl)
        {
            byte[] icon = await Http.GetByteArrayAsync(iconUrl);
            using SKBitmap bitmap = SKBitmap.Decode(icon) ?? throw new InvalidDataException(iconUrl + " is not an image");
            using SKImage image = SKImage.FromBitmap(bitmap);
            string name = Convert.ToHexString(SHA1.HashData(icon)).ToLowerInvariant();
            bitmaps[name + ".png"] = image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            return name;
        }
    }
}
