using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Resources;
using System.Windows.Resources;
using System.IO.IsolatedStorage;
using IxvolorHistroy;
using DordeVex.Gestures;
using DordeVex.Virtualize;
using DordeVex.Views;
using DordeVex.Settings;

namespace DordeVex
{
    public enum NavigatMode
    {
        SWITCHTABLEFT,
        SWITCHTABRIGHT,
        BACK,
        NEWWEB
    }
}
