/* Stand-in for the host's command manager, written from the add-in's callers, not the host's code:
   it records the command groups with their items (name, callback, enable callback), the command
   tabs and their boxes; the start program shows them and calls the callbacks through App.Call. */
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    /// <summary>
    /// Records the command groups the add-in creates, with their items and spacers, and the command
    /// tabs with their boxes, so they can be listed and their callbacks called by name. Command ids
    /// come from one counter on the manager and are handed out only when a group is activated.
    /// Until then get_CommandID answers -1, so tab boxes must be filled after Activate.
    /// </summary>
    public class Commands : CommandManager
    {
        public List<CmdGroup> Groups { get; } = new List<CmdGroup>();
        public List<CmdTab> Tabs { get; } = new List<CmdTab>();
        internal int NextId = 1;

        public CmdGroup Group(int userId) => Groups.FirstOrDefault(g => g.UserId == userId);

        public CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
            bool IgnorePreviousVersion, ref int Errors)
        {
            Groups.RemoveAll(g => g.UserId == UserID);
            var group = new CmdGroup(this, UserID, Title, ToolTip, Hint);
            Groups.Add(group);
            Errors = 0;
            return group;
        }

        // 0 removed, 1 no such group
        public int RemoveCommandGroup2(int UserID, bool RuntimeOnly) => Groups.RemoveAll(g => g.UserId == UserID) > 0 ? 0 : 1;

        public CommandTab GetCommandTab(int DocumentType, string Name) =>
            Tabs.FirstOrDefault(t => t.DocumentType == DocumentType && t.Name == Name);

        /// <summary>A second tab of the same name is refused (null), as the add-in expects.</summary>
        public CommandTab AddCommandTab(int DocumentType, string Name)
        {
            if (GetCommandTab(DocumentType, Name) != null) return null;
            var tab = new CmdTab(DocumentType, Name);
            Tabs.Add(tab);
            return tab;
        }

        public bool RemoveCommandTab(CommandTab Tab) => Tabs.Remove(Tab as CmdTab);
    }

    public class CmdGroup : CommandGroup
    {
        readonly Commands _owner;
        public readonly int UserId;
        public readonly string Title, ToolTip, Hint;
        public List<CmdItem> Items { get; } = new List<CmdItem>();
        /// <summary>Item positions after which a spacer stands.</summary>
        public List<int> Spacers { get; } = new List<int>();
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasMenu { get; set; }
        public bool HasToolbar { get; set; }
        public bool Active { get; private set; }

        public CmdGroup(Commands owner, int userId, string title, string toolTip, string hint)
        {
            _owner = owner; UserId = userId; Title = title; ToolTip = toolTip; Hint = hint;
        }

        /// <summary>
        /// Position is ignored here: each item is appended and its index returned. In SOLIDWORKS,
        /// Position places the item within the group, with -1 meaning the end.
        /// </summary>
        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new CmdItem(Name, HintString, ToolTip, ImageListIndex, CallbackFunction, EnableMethod, UserID, MenuTBOption));
            return Items.Count - 1;
        }

        public bool AddSpacer2(int Position, int ItemType) { Spacers.Add(Items.Count); return true; }

        /// <summary>Gives each item its command id; ids are known only from here on.</summary>
        public bool Activate()
        {
            foreach (var item in Items.Where(i => i.CommandId < 0)) item.CommandId = _owner.NextId++;
            return Active = true;
        }

        public int get_CommandID(int Index) => Index >= 0 && Index < Items.Count ? Items[Index].CommandId : -1;
    }

    public class CmdItem
    {
        public readonly string Name, Hint, ToolTip, Callback, Enable;
        public readonly int Icon, UserId, MenuTBOption;
        public int CommandId = -1;
        public CmdItem(string name, string hint, string toolTip, int icon, string callback, string enable, int userId, int menuTBOption)
        {
            Name = name; Hint = hint; ToolTip = toolTip; Icon = icon; Callback = callback; Enable = enable;
            UserId = userId; MenuTBOption = menuTBOption;
        }
    }

    public class CmdTab : CommandTab
    {
        public readonly int DocumentType;
        public readonly string Name;
        public List<CmdTabBox> Boxes { get; } = new List<CmdTabBox>();
        public CmdTab(int documentType, string name) { DocumentType = documentType; Name = name; }
        public CommandTabBox AddCommandTabBox() { var box = new CmdTabBox(); Boxes.Add(box); return box; }
        public object CommandTabBoxes() => Boxes.Cast<object>().ToArray();
    }

    public class CmdTabBox : CommandTabBox
    {
        public int[] Ids = new int[0], Styles = new int[0];
        public bool AddCommands(object CommandIDs, object TextDisplayStyles)
        {
            Ids = Ids.Concat((int[])CommandIDs).ToArray();
            Styles = Styles.Concat((int[])TextDisplayStyles).ToArray();
            return true;
        }
        public int GetCommands(out object CommandIDs, out object TextDisplayStyles)
        {
            CommandIDs = Ids;
            TextDisplayStyles = Styles;
            return Ids.Length;
        }
    }
}
