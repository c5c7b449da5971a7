// Stand-in for Android.Views and Android.Widget (not Android's code): views hold their state and
// raise their events when the host's user actions change them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Stubs;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { Left = 3, CenterVertical = 16, Center = 17 }

    public class View
    {
        readonly Dictionary<int, object> tags = new Dictionary<int, object>();

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; }
        public bool Enabled { get; set; } = true;
        public ViewStates Visibility { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int MeasuredHeight { get; protected set; }
        /// <summary>
        /// The view itself stands in for the token here; Android gives the window's binder, and
        /// null for a view that is not attached.
        /// </summary>
        public object WindowToken => this;

        public event EventHandler Click;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public void SetTag(int key, object tag) => tags[key] = tag;
        public object GetTag(int key) => tags.TryGetValue(key, out var tag) ? tag : null;
        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetBackgroundColor(Color color) { }
        public void BringToFront() { }
        public void Invalidate() { }
        public virtual void Measure(int widthMeasureSpec, int heightMeasureSpec) { }

        public bool RequestFocus()
        {
            // Here focus moves whenever the context is an Activity, and true is always returned;
            // Android returns false for a view that cannot take focus.
            if (Context is Activity activity) activity.Window.CurrentFocus = this;
            return true;
        }

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        /// <summary>This view and those below it, depth first, each with its depth.</summary>
        internal IEnumerable<(View View, int Depth)> Tree(int depth = 0) =>
            new[] { (this, depth) }.Concat((this as ViewGroup)?.Children.ToList().SelectMany(c => c.Tree(depth + 1)) ?? Enumerable.Empty<(View, int)>());

        public class FocusChangeEventArgs : EventArgs { }
    }

    public class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => Children.Count;
        /// <summary>
        /// An index out of range throws here, whereas Android returns null.
        /// </summary>
        public View GetChildAt(int index) => Children[index];
        /// <summary>
        /// Here a view that already has a parent is simply added again; Android throws
        /// IllegalStateException for it.
        /// </summary>
        public void AddView(View child) => Children.Add(child);
        public void RemoveView(View view) => Children.Remove(view);
        public void RemoveAllViews() => Children.Clear();

        public class LayoutParams
        {
            public const int MatchParent = -1, WrapContent = -2;
            public int Width, Height;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public int LeftMargin, TopMargin, RightMargin, BottomMargin;
            public MarginLayoutParams(int width, int height) : base(width, height) { }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom;
            }
        }
    }

    public class Window
    {
        public View CurrentFocus { get; internal set; }
    }

    public interface IMenu { }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetEnabled(bool enabled);
    }

    public class Menu : IMenu
    {
        public readonly List<MenuItem> Items = new List<MenuItem>();
    }

    public class MenuItem : IMenuItem
    {
        public MenuItem(int itemId, string title) { ItemId = itemId; Title = title; }
        public int ItemId { get; }
        public string Title { get; }
        public bool Enabled { get; private set; } = true;

        public IMenuItem SetEnabled(bool enabled)
        {
            Enabled = enabled;
            return this;
        }
    }

    public class MenuInflater
    {
        /// <summary>Adds the items of Resources/menu/NAME.xml.</summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (var item in Host.Current.ResourceFile("menu", "Menu", menuRes).Elements("item"))
            {
                ((Menu)menu).Items.Add(new MenuItem(Host.Current.IdOf((string)item.Attribute(Host.A + "id")), Host.Current.Text((string)item.Attribute(Host.A + "title"))));
            }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0 }

    public class InputMethodManager
    {
        public bool HideSoftInputFromWindow(object windowToken, HideSoftInputFlags flags) => true;
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get => text;
            set
            {
                text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public InputTypes InputType { get; set; } = InputTypes.ClassText;
        public float TextSize { get; set; } = 14;
        public GravityFlags Gravity { get; set; }

        internal bool PasswordHidden => ((int)InputType & 0xFF0) == (int)InputTypes.TextVariationPassword;

        public void SetTextColor(Color color) { }
        public void SetTypeface(Typeface tf, TypefaceStyle style) { }
        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = size;
        public void SetAllCaps(bool allCaps) { }
        public void SetMaxLines(int maxLines) { }
        /// <summary>
        /// Here the measure specs and padding are ignored and the height is TextSize times the line
        /// count, so two lines at 14 give 28; Android lays out the text to measure it.
        /// </summary>
        public override void Measure(int widthMeasureSpec, int heightMeasureSpec) => MeasuredHeight = (int)TextSize * Text.Split('\n').Length;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class AdapterView
    {
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position) { Position = position; }
            public int Position { get; }
        }
    }

    public class ArrayAdapter
    {
        public List<string> Items { get; protected set; } = new List<string>();
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) { Items = objects.Select(o => o.ToString()).ToList(); }
    }

    public class AutoCompleteTextView : EditText
    {
        public AutoCompleteTextView(Context context) : base(context) { }
        public ArrayAdapter Adapter { get; set; }
        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;
        internal void OnItemClick(int position) => ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(position));
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context) { }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        internal string Image;

        public ImageView(Context context) : base(context) { }

        /// <summary>Takes the drawable Resources/drawable/NAME.*; a missing one throws, as on Android.</summary>
        public void SetImageResource(int resId)
        {
            var name = Host.Current.Name("Drawable", resId);
            if (!Directory.GetFiles(System.IO.Path.Combine(Host.Current.AppDir, "Resources", "drawable"), name + ".*").Any())
                throw new Android.Content.Res.Resources.NotFoundException("drawable " + name);
            Image = name;
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
    }

    public class ScrollView : ViewGroup
    {
        public ScrollView(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public class TableLayout : LinearLayout
    {
        public TableLayout(Context context) : base(context) { }
    }

    public class TableRow : LinearLayout
    {
        public TableRow(Context context) : base(context) { }

        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public void SetGravity(GravityFlags gravity) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };
        public void Show() => Host.Current.Print("toast: " + text);
    }
}
