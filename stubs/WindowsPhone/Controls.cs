// Stand-in for Silverlight for Windows Phone's controls (System.Windows.Controls and below), its bitmaps, animations
// and navigation types: the state and events that the app reads and raises, no templates, layout or drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using SkiaSharp;

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; }
        public IList RemovedItems { get; }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner) => this.owner = owner;

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item as FrameworkElement);
        }

        protected override void RemoveItem(int index)
        {
            owner.Orphan(this[index] as FrameworkElement);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            this.ToList().ForEach(e => owner.Orphan(e as FrameworkElement));
            base.ClearItems();
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel() => Children = new UIElementCollection(this);

        public UIElementCollection Children { get; }

        internal override IEnumerable<FrameworkElement> Elements => Children.OfType<FrameworkElement>();
    }

    public class StackPanel : Panel
    {
    }

    public class Grid : Panel
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get => Get(""); set => Set(value); }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get => Get<ImageSource>(); set => Set(value); }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get => Get(true); set => Set(value); }

        public bool Focus() => IsEnabled && TakeFocus();
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        internal DataTemplate Template;
        private FrameworkElement visual;

        public object Content
        {
            get => Get<object>();
            set
            {
                if (Set(value))
                {
                    Orphan(visual);
                    visual = value as FrameworkElement ?? Template?.LoadContent() as FrameworkElement;
                    Adopt(visual);
                }
            }
        }

        internal override IEnumerable<FrameworkElement> Elements => visual == null ? Enumerable.Empty<FrameworkElement>() : new[] { visual };
    }

    public class UserControl : ContentControl
    {
    }

    public class Button : ButtonBase
    {
    }

    public class CheckBox : ToggleButton
    {
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        internal override void OnClick()
        {
            IsChecked = true;
            FrameworkElement root = this;
            while (root.Parent is FrameworkElement parent)
            {
                root = parent;
            }
            // Radio buttons are grouped across the whole tree by an equal GroupName, so buttons
            // with no GroupName all share one group here, unlike Silverlight, which groups those
            // by their shared parent.
            WindowsPhone.Device.Tree(root).OfType<RadioButton>().Where(r => r != this && r.GroupName == GroupName).ToList().ForEach(r => r.IsChecked = false);
        }
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get => Get(false); set => Set(value); }
    }

    public class TextBox : Control
    {
        public string Text
        {
            get => Get("");
            set
            {
                if (Set(value ?? ""))
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs { OriginalSource = this });
                }
            }
        }

        public InputScope InputScope { get => Get<InputScope>(); set => Set(value); }

        public event TextChangedEventHandler TextChanged;

        /// <summary>
        /// An empty body in this stub: the text's selection never changes, unlike Silverlight,
        /// where Select sets SelectionStart and SelectionLength to the given range.
        /// </summary>
        public void Select(int start, int length)
        {
        }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            ItemContainerGenerator = new ItemContainerGenerator(this);
            Items.CollectionChanged += Generate;
        }

        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();
        public ItemContainerGenerator ItemContainerGenerator { get; }

        public IEnumerable ItemsSource
        {
            get => Get<IEnumerable>();
            set
            {
                if (ItemsSource is INotifyCollectionChanged old)
                {
                    old.CollectionChanged -= Generate;
                }
                if (Set(value))
                {
                    Generate(null, null);
                }
                if (value is INotifyCollectionChanged changing)
                {
                    changing.CollectionChanged += Generate;
                }
            }
        }

        public DataTemplate ItemTemplate
        {
            get => Get<DataTemplate>();
            set
            {
                if (Set(value))
                {
                    Generate(null, null);
                }
            }
        }

        internal List<object> Shown => (ItemsSource ?? Items).Cast<object>().ToList();

        internal override IEnumerable<FrameworkElement> Elements => Containers;

        internal virtual FrameworkElement ContainerFor(object item) => (FrameworkElement)item;

        internal virtual void OnItemsChanged()
        {
        }

        private void Generate(object sender, NotifyCollectionChangedEventArgs e)
        {
            Containers.ForEach(Orphan);
            Containers.Clear();
            foreach (object item in Shown)
            {
                FrameworkElement container = ContainerFor(item);
                Containers.Add(container);
                Adopt(container);
            }
            OnItemsChanged();
        }
    }

    public class ItemContainerGenerator
    {
        private readonly ItemsControl owner;

        internal ItemContainerGenerator(ItemsControl owner) => this.owner = owner;

        public DependencyObject ContainerFromItem(object item) =>
            owner.Containers.FirstOrDefault(c => Equals((c as ContentControl)?.Content ?? c, item));
    }

    public class ListBox : Selector
    {
        internal override FrameworkElement ContainerFor(object item)
        {
            ListBoxItem container = new ListBoxItem { Template = ItemTemplate };
            container.DataContext = item;
            container.Content = item;
            return container;
        }
    }

    public class ListBoxItem : ContentControl
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal virtual void OnClick() => Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
    }

    public class ToggleButton : ButtonBase
    {
        public bool? IsChecked
        {
            get => Get<bool?>(false);
            set
            {
                if (Set(value))
                {
                    (value == true ? Checked : Unchecked)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        internal override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public class Selector : ItemsControl
    {
        public object SelectedItem
        {
            get => Get<object>();
            set
            {
                object old = SelectedItem;
                if (Set(value))
                {
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
                }
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        internal override void OnItemsChanged()
        {
            if (SelectedItem != null && !Shown.Contains(SelectedItem))
            {
                SelectedItem = null;
            }
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage(Uri uriSource) => UriSource = uriSource;

        public Uri UriSource { get; }

        public override string ToString() => UriSource.ToString();
    }

    public class WriteableBitmap : BitmapSource
    {
        /// <summary>
        /// The element and transform are ignored in this stub, unlike Silverlight, which renders
        /// the element into the bitmap.
        /// </summary>
        public WriteableBitmap(UIElement element, Transform transform)
        {
        }

        /// <summary>
        /// This writes a plain white JPEG of the target size at the given quality and ignores the
        /// orientation, unlike Silverlight, which encodes the bitmap's own pixels.
        /// </summary>
        public void SaveJpeg(Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using SKBitmap bitmap = new SKBitmap(targetWidth, targetHeight);
            bitmap.Erase(SKColors.White);
            using SKImage image = SKImage.FromBitmap(bitmap);
            image.Encode(SKEncodedImageFormat.Jpeg, quality).SaveTo(targetStream);
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public bool AutoReverse { get; set; }

        public event EventHandler Completed;

        internal void Complete() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    public class Storyboard : Timeline
    {
        public List<Timeline> Children { get; } = new List<Timeline>();

        /// <summary>
        /// SetTarget and SetTargetProperty are empty in this stub, unlike Silverlight, where they
        /// record what the animation drives.
        /// </summary>
        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
        }

        /// <summary>
        /// Nothing is animated and Duration is ignored: Completed is raised when the dispatcher
        /// next runs the queued call.
        /// </summary>
        public void Begin() => Dispatcher.BeginInvoke(Complete);

        /// <summary>
        /// Stop is empty here, so a begun storyboard still raises Completed, unlike Silverlight,
        /// which stops it.
        /// </summary>
        public void Stop()
        {
        }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri, NavigationMode mode = NavigationMode.New)
        {
            Uri = uri;
            NavigationMode = mode;
        }

        public Uri Uri { get; }
        public NavigationMode NavigationMode { get; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; }
        public Exception Exception { get; }
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) => this.frame = frame;

        public bool Navigate(Uri source)
        {
            frame.Navigate(source);
            return true;
        }

        public void GoBack() => frame.GoBack();
    }
}
