using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using JalteNix.MvvmFw;

namespace JalteNix.Windows
{
    /// <summary>
    /// Editable combo box whose drop-down lists only the AllItems entries containing the typed
    /// text, ignoring case. ItemsSource is the internal filtered collection, so callers supply
    /// entries through AllItems.
    /// </summary>
    public class AutoCompleteComboBox : ComboBox, INotifyPropertyChanged
    {
        private TextBox textBox;
        private Popup popup;
        MyObsCol<object> items;
        public AutoCompleteComboBox()
            : base()
        {
            items = new MyObsCol<object>();

            this.IsEditable = true;
            // Built-in text search would complete and select text over what the user typed, which
            // the filter relies on.
            this.IsTextSearchEnabled = false;
            this.ItemsSource = items;

            // The template parts exist only after the template is applied, so they are looked up
            // on Loaded.
            this.Loaded += delegate
            {
                // get a reference to the textbox part
                var textBoxPart = this.Template.FindName("PART_EditableTextBox", this) as TextBox;
                // Loaded comes again after every unload, while the parts found before keep their
                // handlers.
                if (textBoxPart != null && textBoxPart == textBox)
                    return;
                textBox = textBoxPart;
                popup = this.Template.FindName("PART_Popup", this) as Popup;
                // if we cant find the textBox, or the popup, we have a
                // problem, because we wont get the name of it from the
                // Template
                if (textBox == null || popup == null)
                    return;

                // when AllItems gets changed, we want to refilter
                this.OnPropertyChanged(x => AllItems, RefilterItems);
                // filter the items once for the beginning
                RefilterItems();

                // Caret position saved on the last KeyUp. While resetSelection is true, every
                // SelectionChanged puts it back, because opening the popup can move the selection.
                int selStart = textBox.SelectionStart;
                int selLen = textBox.SelectionLength;
                bool resetSelection = false;
                textBox.SelectionChanged += delegate
                {
                    Log("Selection changed PRE - from: {0}+{1} to: {2}+{3}",
                        textBox.SelectionStart, textBox.SelectionLength,
                        selStart, selLen);
                    if (!resetSelection)
                    {
                        return;
                    }
                    // Cleared before the assignments below so they do not re-enter this restore
                    // step.
                    resetSelection = false;
                    textBox.SelectionStart = selStart;
                    textBox.SelectionLength = selLen;
                    resetSelection = true;
                    Log("Selection changed POST - from: {0}+{1} to: {2}+{3}",
                        textBox.SelectionStart, textBox.SelectionLength,
                        selStart, selLen);
                };

                bool canChangeText = false;
                string lastText = textBox.Text;
                textBox.TextChanged += delegate(object sender, TextChangedEventArgs args)
                {
                    if (!canChangeText)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() => textBox.Text = lastText));
                    }

                    lastText = textBox.Text;
                };
                // canChangeText is true only from a key's PreviewKeyDown until its KeyUp.
                textBox.PreviewKeyDown += delegate
                {
                    canChangeText = true;
                };

                // here we do the filtering
                textBox.KeyUp += delegate(object sender, System.Windows.Input.KeyEventArgs args)
                {
                    canChangeText = false;
                    selStart = textBox.SelectionStart;
                    selLen = textBox.SelectionLength;
                    // are we on a navigation key?
                    if (args.Key == System.Windows.Input.Key.Down ||
                        args.Key == System.Windows.Input.Key.Up ||
                        args.Key == System.Windows.Input.Key.Left ||
                        args.Key == System.Windows.Input.Key.Right)
                    {
                        // Arrow keys only navigate, so the list is not refiltered and the
                        // highlighted entry stays in place.
                        if (popup.IsOpen == false)
                            ResetFilter();
                    }
                    else
                    {
                        RefilterItems();
                    }
                    // Escape and Return close the drop-down after the filter was applied.
                    if (args.Key == System.Windows.Input.Key.Escape || args.Key == System.Windows.Input.Key.Return)
                    {
                        popup.IsOpen = false;
                        return;
                    }

                    // If text in the textBox is changed, the SelectedItem will be null,
                    // but the IsDropDownOpen will be false. Therefore we will open it,
                    // but only if it is something else than an arrow key, OR if we know
                    // we can delete something
                    if (args.Key != System.Windows.Input.Key.Left && args.Key != System.Windows.Input.Key.Right
                                && args.Key != System.Windows.Input.Key.Back)
                    {
                        // Restoring stays on only while the popup opens. The saved selection is
                        // applied once more afterwards in case opening changed it.
                        resetSelection = true;
                        popup.IsOpen = true;
                        resetSelection = false;
                        Log("Selection changed KEY - from: {0}+{1} to: {2}+{3}",
                            textBox.SelectionStart, textBox.SelectionLength,
                            selStart, selLen);
                        textBox.SelectionStart = selStart;
                        textBox.SelectionLength = selLen;
                    }
                };
                textBox.GotFocus += delegate
                {
                    popup.IsOpen = true;
                    ResetFilter();
                };
            };
        }

        public void Log(string format, params object[] args)
        {
        }

        /// <summary>
        /// Precondition: Loaded found the template text box. Does nothing until AllItems is set.
        /// Empty text matches every entry, because Contains("") is true.
        /// </summary>
        public void RefilterItems()
        {
            // if we didnt set the source, return
            if (AllItems == null) return;

            string filterText = textBox.Text;

            var query = AllItems.OfType<object>();
            // Example: "ab" keeps "Lab" and "ABC". Null entries are dropped only when filtering.
            // With null text every entry is kept.
            query = filterText == null ? query : query
                    .Where(x => x != null && x.ToString().ToLower().Contains(filterText.ToLower()))
                    .ToArray();

            items.ReplaceItems(query);
        }
        public void ResetFilter()
        {
        }
        public IEnumerable AllItems
        {
            get { return (IEnumerable)GetValue(AllItemsProperty); }
            set
            {
                // Assigning the same reference raises no PropertyChanged and so causes no
                // refilter.
                if (AllItems == value)
                    return;
                // Bindings and SetValue write the dependency property directly and skip this
                // setter, so only assignments through this property raise PropertyChanged.
                SetValue(AllItemsProperty, value);
                NotifyPropertyChanged("AllItems");
            }
        }
        public static readonly DependencyProperty AllItemsProperty =
            DependencyProperty.Register("AllItems", typeof(IEnumerable),
            typeof(AutoCompleteComboBox), new PropertyMetadata(null));

        public virtual void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Observable collection, that has a method to replace all items
    /// by a collection
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class MyObsCol<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
        /// <summary>
        /// Replaces all items
        /// </summary>
        /// <param name="items"></param>
        public void ReplaceItems(IEnumerable<T> items)
        {
            // Edits the inner list without per-item notifications. A single Reset at the end makes
            // bound views rebuild once instead of once per item.
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            this.OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }

}
