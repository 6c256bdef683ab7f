// Stand-in for NativeUI menus: a small working replacement with the members the script calls.
// ProcessMenus works the visible menu from the game's navigation controls and draws it as text on
// standard output, whenever what it shows has changed.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using Control = GTA.Control;

namespace NativeUI
{
    public delegate void ItemSelectEvent(UIMenu sender, UIMenuItem selectedItem, int index);
    public delegate void ListChangedEvent(UIMenu sender, UIMenuListItem listItem, int newIndex);
    public delegate void CheckboxChangeEvent(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool Checked);

    public class UIMenuItem
    {
        internal readonly string Description;

        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
        }

        public string Text { get; set; }

        internal virtual string Value { get { return ""; } }
    }

    public class UIMenuCheckboxItem : UIMenuItem
    {
        public UIMenuCheckboxItem(string text, bool check, string description) : base(text, description) { Checked = check; }

        public bool Checked { get; set; }

        internal override string Value { get { return Checked ? "  [x]" : "  [ ]"; } }
    }

    public class UIMenuListItem : UIMenuItem
    {
        internal readonly List<dynamic> Items;

        public UIMenuListItem(string text, List<dynamic> items, int index, string description) : base(text, description)
        {
            Items = items;
            Index = index;
        }

        public int Index { get; set; }

        internal override string Value { get { return "  < " + (object)Items[Index] + " >"; } }
    }

    public class UIMenu
    {
        readonly string title;
        readonly string subtitle;
        internal readonly List<UIMenuItem> Items = new List<UIMenuItem>();
        readonly Dictionary<UIMenuItem, UIMenu> children = new Dictionary<UIMenuItem, UIMenu>();
        UIMenu parent;
        int selected;

        public event ItemSelectEvent OnItemSelect;
        public event ListChangedEvent OnListChange;
        public event CheckboxChangeEvent OnCheckboxChange;

        public UIMenu(string title, string subtitle)
        {
            this.title = title;
            this.subtitle = subtitle;
        }

        public bool Visible { get; set; }

        public void AddItem(UIMenuItem item) { Items.Add(item); }

        public void RefreshIndex() { selected = 0; }

        public void BindMenuToItem(UIMenu menuToBind, UIMenuItem itemToBindTo)
        {
            children[itemToBindTo] = menuToBind;
            menuToBind.parent = this;
        }

        internal void Process(Func<Control, bool> pressed)
        {
            UIMenuItem item = Items[selected];
            var list = item as UIMenuListItem;
            var checkbox = item as UIMenuCheckboxItem;
            UIMenu child;
            if (pressed(Control.FrontendUp))
                selected = (selected + Items.Count - 1) % Items.Count;
            else if (pressed(Control.FrontendDown))
                selected = (selected + 1) % Items.Count;
            else if (list != null && (pressed(Control.FrontendLeft) || pressed(Control.FrontendRight)))
            {
                int step = pressed(Control.FrontendLeft) ? list.Items.Count - 1 : 1;
                list.Index = (list.Index + step) % list.Items.Count;
                OnListChange?.Invoke(this, list, list.Index);
            }
            else if (pressed(Control.FrontendAccept))
            {
                if (checkbox != null)
                {
                    checkbox.Checked = !checkbox.Checked;
                    OnCheckboxChange?.Invoke(this, checkbox, checkbox.Checked);
                }
                else if (children.TryGetValue(item, out child))
                {
                    Visible = false;
                    child.Visible = true;
                }
                else
                    OnItemSelect?.Invoke(this, item, selected);
            }
            else if (pressed(Control.FrontendCancel))
            {
                Visible = false;
                if (parent != null) parent.Visible = true;
            }
        }

        internal string Draw()
        {
            var lines = new List<string> { "== " + title + " ==", subtitle };
            lines.AddRange(Items.Select((item, i) => (i == selected ? "> " : "  ") + item.Text + item.Value));
            lines.Add("(" + Items[selected].Description + ")");
            return UI.Plain(string.Join("\n", lines));
        }
    }

    public class MenuPool
    {
        const string Closed = "(menu closed)";
        readonly List<UIMenu> menus = new List<UIMenu>();
        string shown = Closed;

        public void Add(UIMenu menu) { menus.Add(menu); }

        public void ProcessMenus()
        {
            // A navigation control acts once, on the tick after its key went down.
            UIMenu menu = menus.FirstOrDefault(m => m.Visible);
            // Holding a key never repeats here, while NativeUI keeps scrolling when up or down is
            // held.
            if (menu != null) menu.Process(c => Game.JustPressed.Contains(c));
            menu = menus.FirstOrDefault(m => m.Visible);
            string screen = menu == null ? Closed : menu.Draw();
            if (screen != shown) Console.WriteLine(screen);
            shown = screen;
        }
    }
}
