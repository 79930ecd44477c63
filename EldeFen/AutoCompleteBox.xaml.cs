/*
 * Provides a text box with a filtered suggestion list. Each text change rebuilds LB_ItemsSource
 * from ItemsSource, keeping the items whose PropertyFilter property contains the typed text,
 * ignoring case. The ListItems list box shows that collection only while the text box has focus.
 * Picking a suggestion copies the item into SelectedItem and its string form back into the text
 * box. That text change refilters the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Collections;
using System.IO.IsolatedStorage;
using System.Reflection;

namespace EldeFen
{
    public partial class AutoCompleteBox : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
         DependencyProperty.Register("ItemsSource",
            typeof(IEnumerable), typeof(AutoCompleteBox), new PropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem",
            typeof(object), typeof(AutoCompleteBox), new PropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty PropertyFilterProperty =
          DependencyProperty.Register("PropertyFilter",
            typeof(string), typeof(AutoCompleteBox), new PropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty InputScopeProperty =
          DependencyProperty.Register("InputScope", typeof(InputScope),
           typeof(AutoCompleteBox), null);

        public AutoCompleteBox()
        {
            // The collection is created before InitializeComponent and then assigned as the list's
            // source. ListItems only exists once InitializeComponent has run.
            LB_ItemsSource = new ObservableCollection<object>();
            InitializeComponent();
            this.ListItems.ItemsSource = LB_ItemsSource;
            // The suggestion list is detached from this control's own layout. It stays reachable
            // through AutoCompleteList.
            this.UC_Layout.Children.Remove(ListItems);
        }

        public ListBox AutoCompleteList
        {
            get { return this.ListItems; }
        }

        [Category("Common Properties")]
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        [Category("Common Properties")]
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        [Category("Common Properties")]
        public string PropertyFilter
        {
            get { return (string)GetValue(PropertyFilterProperty); }
            set { SetValue(PropertyFilterProperty, value); }
        }

        [Category("Common Properties")]
        public InputScope InputScope
        {
            get { return (InputScope)GetValue(InputScopeProperty); }
            set
            {
                SetValue(InputScopeProperty, value);
                // The value reaches the inner text box only when it is assigned through this CLR
                // setter, not when the dependency property is set directly.
                this.TextBox.InputScope = value;
            }
        }

        public ObservableCollection<object> LB_ItemsSource
        {
            get;
            set;
        }

        /// <summary>
        /// Rebuilds the suggestion list on every keystroke. For example, with PropertyFilter "Name"
        /// and text "ar", an item whose Name is "Paris" is kept and one named "Rome" is dropped. An
        /// empty text box leaves the list empty. Nothing happens while ItemsSource is null.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            object[] args = new object[1];
            if (ItemsSource == null)
                return;
            int count = ItemsSource.Cast<object>().Count();
            LB_ItemsSource.Clear();
            PropertyInfo propInfo = null;
            // Looks for a default-member property, such as an indexer. Later matches overwrite
            // earlier ones, so the last property found is used.
            MemberInfo[] DefaultMembers = ItemsSource.GetType().GetDefaultMembers();
            for (int i = 0; i < DefaultMembers.Length; i++)
            {
                if (DefaultMembers[i].MemberType == MemberTypes.Property)
                {
                    propInfo = (PropertyInfo)DefaultMembers[i];
                }
            }
            for (int i = 0; i < count; i++)
            {
                args[0] = i;
                // If such a property was found, the item is read through it with the integer index
                // i. Otherwise it is found by walking the sequence with ElementAt.
                object item = propInfo != null ? propInfo.GetValue(ItemsSource, args) : ItemsSource.Cast<object>().ElementAt(i);
                object valueStr = item.GetType().GetProperty(PropertyFilter).GetValue(item, null);

                // Both sides are lowercased, so the match ignores case. Items whose filtered
                // property is null are skipped.
                if (!string.IsNullOrEmpty(this.TextBox.Text) && valueStr != null && valueStr.ToString().ToLower().Contains(this.TextBox.Text.ToLower()))
                {
                    this.LB_ItemsSource.Add(item);
                }
            }
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ListItems.Visibility = Visibility.Visible;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ListItems.Visibility = Visibility.Collapsed;
        }

        private void ListItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected item is taken. Deselections, which add nothing, leave
            // SelectedItem and the text unchanged.
            if (e.AddedItems.Count > 0)
            {
                this.SelectedItem = e.AddedItems[0];
                // Assigning the text raises TextChanged, which clears and refills LB_ItemsSource
                // using the chosen item's string form.
                this.TextBox.Text = this.ListItems.SelectedItem.ToString();
            }
        }

        public string Text
        {
            get { return this.TextBox.Text; }
            set { this.TextBox.Text = value; }
        }

        public void Select(int start, int length)
        {
            TextBox.Select(start, length);
        }
    }
}
