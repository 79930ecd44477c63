/*
 * Provides a lazily created shared ImageService holding one image-service client, plus an
 * event-argument type that carries a page Uri.
 */
using System;
using EldeFen.ServiceReference1;

namespace EldeFen
{
    public class ImageService
    {
        private static ImageService _current;
        public ImageServiceClient imageService;


        public ImageService()
        {
            imageService = new ImageServiceClient();
        }

        /// <summary>
        /// The first read creates the instance, and later reads return that same object.
        /// </summary>
        public static ImageService Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new ImageService();
                }
                return _current;
            }
        }
    }

    public class IconImageLoadedEventArgs : EventArgs
    {
        public string PageUri;
    }
}
