// Stand-in for Xamarin.Forms: layouts and containers (they hold their children; no measuring).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    // 追加された子の Parent を設定する
    class ElementCollection<T> : Collection<T> where T : Element
    {
        readonly Element owner;
        public ElementCollection(Element owner) { this.owner = owner; }
        /// <summary>
        /// Removing or replacing a child leaves its Parent set here; Xamarin.Forms clears it.
        /// </summary>
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); owner.SetChild(item); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); owner.SetChild(item); }
    }

    public abstract class Layout : View
    {
        public Thickness Padding { get; set; }
    }

    public abstract class Layout<T> : Layout where T : View
    {
        protected Layout() { Children = new ElementCollection<T>(this); }
        public IList<T> Children { get; private set; }
        public override IEnumerable<Element> LogicalChildren => Children;
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    public class AbsoluteLayout : Layout<View> { }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public class RowDefinitionCollection : List<RowDefinition> { }
    public class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);

        public double RowSpacing { get; set; } = 6;
        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();

        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
    }

    public class ContentView : Layout
    {
        View content;
        public View Content { get { return content; } set { content = value; SetChild(value); } }
        public override IEnumerable<Element> LogicalChildren => content == null ? Array.Empty<Element>() : new Element[] { content };
    }

    public class Frame : ContentView
    {
        public Frame() { Padding = 20; }
        public Color BorderColor { get; set; } = Color.Default;
        public float CornerRadius { get; set; } = -1;
        public bool HasShadow { get; set; } = true;
    }

    public class ScrollView : ContentView
    {
        public ScrollOrientation Orientation { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
    }

    public abstract class Cell : Element { }

    public class ViewCell : Cell
    {
        View view;
        public View View { get { return view; } set { view = value; SetChild(value); } }
        public override IEnumerable<Element> LogicalChildren => view == null ? Array.Empty<Element>() : new Element[] { view };
    }

    public class DataTemplate : IDataTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate; }
        Func<object> LoadTemplate { get; set; }
        Func<object> IDataTemplate.LoadTemplate { get { return LoadTemplate; } set { LoadTemplate = value; } }
        public object CreateContent() => LoadTemplate?.Invoke();
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
        public object SelectedItem { get; private set; }
        public int SelectedItemIndex { get; private set; }
    }

    public class ListView : View
    {
        IEnumerable itemsSource;
        DataTemplate itemTemplate;
        object selectedItem;
        List<Element> cells = new List<Element>();

        public bool HasUnevenRows { get; set; }
        public Color SeparatorColor { get; set; } = Color.Default;
        public IEnumerable ItemsSource { get { return itemsSource; } set { itemsSource = value; CreateCells(); } }
        public DataTemplate ItemTemplate { get { return itemTemplate; } set { itemTemplate = value; CreateCells(); } }

        // 項目ごとのセル (テンプレートから作り、項目を BindingContext にする)
        public override IEnumerable<Element> LogicalChildren => cells;

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (Equals(selectedItem, value)) return;
                selectedItem = value;
                int index = itemsSource?.Cast<object>().ToList().IndexOf(value) ?? -1;
                ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value, index));
            }
        }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        // セルは項目を BindingContext のまま持つ
        protected override void OnBindingContextChanged() { }

        void CreateCells()
        {
            // Cells are built at once, each time ItemsSource or ItemTemplate is set; later changes
            // to the collection add no cells, while Xamarin.Forms follows
            // INotifyCollectionChanged.
            cells = new List<Element>();
            if (itemsSource == null || itemTemplate == null) return;
            foreach (object item in itemsSource)
            {
                var cell = (Element)itemTemplate.CreateContent();
                SetChild(cell);
                cell.BindingContext = item;
                cells.Add(cell);
            }
        }
    }
}

namespace Xamarin.Forms.Internals
{
    public interface IDataTemplate
    {
        Func<object> LoadTemplate { get; set; }
    }
}
