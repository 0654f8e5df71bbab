/*
 * Hosts a WinForms tree of channels that mirrors a News object and links it to a CommandContext.
 * Assigning CommandContext or News unhooks the old event sources, hooks the new ones and rebuilds
 * the tree through UpdateFromNews. From then on, ChannelChanged notifications refresh the affected
 * nodes, and DelayedChanged notifications from the context move the selection. Selection, focus,
 * context-menu and drag/drop input flow the other way, into CommandContext or the Channel objects.
 * FindNode ties both directions together by walking a channel row's parent chain down from the
 * lazily created root node.
 */
namespace RalneRo.Windows
{
    using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Data;
    using System.IO;
    using System.Collections;

    using RalneRo.Core;
    using Solveto.Windows.Forms;

    /// <summary>
    ///		Implementation of the ChannelTreeView class.
    /// </summary>
    public class ChannelTreeView : DelayedTreeView
    {
        /// <summary>
        /// Built only in InitializeCommand, so it stays null until a CommandContext has been set;
        /// OnMouseUp shows no menu before then.
        /// </summary>
        private ContextMenu cm;

        public ChannelTreeView() : base()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // Only an explicit Dispose unhooks; a finalizer must not touch other objects.
            if(disposing)
                this.CommandContext = null;
            base.Dispose (disposing);
        }

        /// <summary>
        /// Keeps selection from expanding nodes and routes finished label edits to
        /// OnAfterLabelEdit, which renames the channel.
        /// </summary>
        private void InitializeComponent()
        {
            this.ExpandOnSelect = false;
            this.AfterLabelEdit+=new NodeLabelEditEventHandler(OnAfterLabelEdit);
        }


        #region CommandContext
        /// <summary>
        /// Backing field; the setter reads it through the property both before and after replacing
        /// it, so each check sees the right context.
        /// </summary>
        private CommandContext _CommandContext;
        /// <summary>
        /// The command context used by this TreeView.  Setting this value will also set the News object and connect commands on the treeview to the command context.
        /// </summary>
        [ Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CommandContext CommandContext {
            get {
                return _CommandContext;
            }
            // The order matters: unhook the old context, store the new one, switch News, hook the
            // new one, then rebuild. Setting null unhooks, clears News and leaves an empty tree.
            set {
                // disconnect from the old
                if(CommandContext!=null) {
                    ImageList = null;
                    CommandContext.DelayedChanged-=new CommandContextEventHandler(OnDelayedChanged);
                }

                _CommandContext = value;
                // Also moves the ChannelChanged subscription from the old News to the new
                // context's News, or drops it when value is null.
                SetNewsCore((value!=null)?value.News:null);

                // connect to the new
                if(CommandContext!=null) {
                    ImageList = CommandContext.TreeViewImageList;
                    CommandContext.DelayedChanged+=new CommandContextEventHandler(OnDelayedChanged);
                    // Runs on every non-null assignment and replaces the previous context menu
                    // with one bound to this context's CommandManager.
                    InitializeCommand();
                }

                // Called after the context is swapped, so the tree is rebuilt from the News just
                // installed.
                UpdateFromNews();
            }
        }
        #endregion

        #region News object
        private News _news;
        /// <summary>
        /// The News object containing the channel tree.
        /// Setting News to NULL will erase the tree.
        /// </summary>
        [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public News News {
            get {
                return _news;
            }
            // Unlike the CommandContext setter, this takes its image list from
            // CommandContext.Current rather than from this control's own context.
            set {
                SetNewsCore(value);
                ImageList = RalneRo.Windows.CommandContext.Current.TreeViewImageList;
                UpdateFromNews();
            }
        }
        /// <summary>
        /// Moves the ChannelChanged subscription from the current News to value. It removes the
        /// handler before replacing the field so that the old News stops calling into this control.
        /// </summary>
        private void SetNewsCore(News value)
        {
            if(News!=null) {
                News.ChannelChanged-=new ChannelChangedEventHandler(OnChannelChanged);
            }
            _news = value;
            if(News!=null) {
               News.ChannelChanged+=new ChannelChangedEventHandler(OnChannelChanged);
            }            
        }
        /// <summary>
        /// The root node of the channel tree.  Setting this value will trash any existing tree.
        /// </summary>
        [Browsable(false)]
        public ChannelTreeNode RootNode {
            // Reading this property has a side effect: if the tree is empty and News is set, it
            // creates and adds the root node. It returns null only when both are absent.
            get {
                if(Nodes.Count>0) {
                    return(ChannelTreeNode)Nodes[0];
                }
                if(News==null) {
                    return(null);
                }
                ChannelTreeNode channelTreeNode = new ChannelTreeNode(News.RootChannel);
                Nodes.Add(channelTreeNode);
                return(channelTreeNode);
            }
        }
        #endregion

        #region Selection Channel
        /// <summary>
        /// Set/Get the selection channel.
        /// </summary>
        [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Channel SelectedChannel {
            get {
                return ChannelTreeNode.ChannelFromNode(SelectedNode);
            }
            set {
                // A null channel becomes a null row, which FindNode turns into no match, so
                // assigning null leaves the selection unchanged.
                SelectedChannelRow = (value!=null)?value.ChannelRow:null;
            }
        }

        /// <summary>
        /// Set/get the selection channel by DataRow
        /// </summary>
        [Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public NewsDataSet.ChannelRow SelectedChannelRow {
            get {
                Channel channel = SelectedChannel;
                if(channel==null) {
                    return(null);
                }
                return(channel.ChannelRow);
            }
            set {
                ChannelTreeNode node = FindNode(value);
                // A row that can't be found in the tree is ignored instead of clearing the
                // selection.
                if(node==null) {
                    return;
                }
                SelectedNode = node;
            }
        }
        #endregion
        
        public ChannelTreeNode FindNode(Channel channel)
        {
            return FindNode(channel.ChannelRow);
        }

        /// <summary>
        /// Resolves a row to its node by first collecting the chain of ancestors, then descending
        /// from RootNode one level at a time. Null or detached rows yield null.
        /// </summary>
        public ChannelTreeNode FindNode(NewsDataSet.ChannelRow row)
        {
            if(row==null || row.RowState==DataRowState.Detached) {
                return(null);
            }

            // build the path to this channel
            Stack path = new Stack();
            // Pushes every row except the top one, which RootNode stands for. For a channel two
            // levels deep, the stack pops its parent first and then the channel itself.
            while(row.ChannelRowParent!=null) {
                path.Push(row);
                row = row.ChannelRowParent;
            }

            // follow to this node
            ChannelTreeNode node = RootNode;
            // Children are ensured before each level is scanned, so a match can be found under
            // nodes that have not been expanded yet.
            while(path.Count>0) {
                row = (NewsDataSet.ChannelRow)path.Pop();
                int channelId = row.ChannelId;
                node.EnsureChildNodes();
                foreach(ChannelTreeNode channelNode in node.Nodes) {
                    if(channelNode.Channel.Id==channelId) {
                        node = channelNode;
                        break;
                    }
                }
                // When no child matched, node is still the parent, so its Id differs from
                // channelId and the path is reported as missing.
                if(node.Channel.Id!=channelId) {
                    return(null);
                }
            }

            return(node);
        }

        private void OnChannelChanged(object sender, ChannelChangedEventArgs e)
        {
            // most of this stuff has to happen on the UI thread.
            if(InvokeRequired) {
                // Asynchronous re-dispatch: the handler runs again on the UI thread with the same
                // arguments, and this call returns at once.
                BeginInvoke(
                    new ChannelChangedEventHandler(OnChannelChanged),
                    new object[] {sender,e});
                return;
            }

            // store the selection row if we are doing this operation.
            NewsDataSet.ChannelRow selectionRow = SelectedChannelRow;

            // update all the nodes
            BeginUpdate();
            // The selection row is captured before any node refresh, so it can be restored once
            // all the changed channels have been processed.
            try {
                foreach(Channel channel in e.Channels) {
                    ChannelTreeNode node = FindNode(channel);
                    if(node!=null) {
                        node.OnChannelChanged();
                    }
                }

                // update the selection; a selected channel that has gone leaves it on the root
                if(selectionRow!=null && selectionRow.RowState==DataRowState.Detached) {
                    SelectedNode = RootNode;
                }
                else if(selectionRow!=null) {
                    SelectedChannelRow = selectionRow;
                }
            }
            finally {
                EndUpdate();
            }
        }

        private void OnDelayedChanged(object sender, CommandContextEventArgs e)
        {
            // Reacts only to selection changes. The tree is synchronised to the context's channel,
            // and an in-place label edit starts when the context asks for a rename.
            if(e.SelectedChannelChanged) {
                // update the selection if necessary
                Channel selectedChannel = CommandContext.SelectedChannel;
                // The comparison avoids reassigning an equal selection, which would otherwise
                // cause OnAfterSelect to push it back into the context.
                if(selectedChannel!=SelectedChannel) {
                    SelectedChannel = selectedChannel;
                }
                if(CommandContext.RenameChannel) {
                    SelectedNode.BeginEdit();
                }
            }
        }

        /// <summary>
        /// Rebuilds the children of the root inside BeginUpdate/EndUpdate. It returns quietly when
        /// there is no root, that is, when the tree is empty and News is null.
        /// </summary>
        public void UpdateFromNews()
        {
            BeginUpdate();
            try {
                ChannelTreeNode root = RootNode;
                if(root==null) {
                    return;
                }
                root.RefreshChildNodes();
                // The first fill selects and expands the root. A selection that already exists is
                // kept.
                if(SelectedNode==null) {
                    SelectedNode = root;
                    root.Expand();
                }
            }
            finally {
                EndUpdate();
            }
        }

        /// <summary>
        /// Requires a non-null CommandContext. The "-" entries passed to AddTo mark separator
        /// positions between command groups.
        /// </summary>
        private void InitializeCommand()
        {
            CommandManager commandManager = CommandContext.CommandManager;

            // setup its context menu
            ContextMenu menu = new ContextMenu();
            commandManager.AddTo(menu,
                CommandType.AddFolder,
                CommandType.AddURI,
                CommandType.AddFilter,
                "-",
                CommandType.Delete,
                CommandType.Rename,
                "-",
                CommandType.Subscribe,
                CommandType.Unsubscribe,
                "-",
                CommandType.UpdateChannel,
                "-",
                CommandType.ExportSelectedChannelList,
                CommandType.ExportSelectedOpml,
                "-",
                CommandType.ChannelProperty);
            // Before each popup, the context's OnUpdateChannelCommands handler runs, so the menu
            // items can reflect the current selection.
            menu.Popup+=new EventHandler(CommandContext.OnUpdateChannelCommands);
            this.cm = menu;
        }


        #region focus
        /// <summary>
        /// Enter/GotFocus and Leave/LostFocus both set FocusOnChannel, so the flag follows focus
        /// through either notification.
        /// </summary>
        protected override void OnEnter(EventArgs e)
        {
            if(CommandContext!=null) {
                CommandContext.FocusOnChannel = true;
            }
            base.OnEnter (e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            if(CommandContext!=null) {
                CommandContext.FocusOnChannel = true;
            }
            base.OnGotFocus (e);
        }

        protected override void OnLeave(EventArgs e)
        {
            if(CommandContext!=null) {
                CommandContext.FocusOnChannel = false;
            }
            base.OnLeave (e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            if(CommandContext!=null) {
                CommandContext.FocusOnChannel = false;
            }
            base.OnLostFocus (e);
        }
        #endregion

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            ChannelTreeNode channelNode = e.Node as ChannelTreeNode;
            // Nodes that aren't ChannelTreeNodes skip base.OnAfterSelect, so no AfterSelect event
            // is raised for them.
            if(channelNode==null) {
                return;
            }

            // this triggers an ItemSelection call.
            if(CommandContext!=null) {
                CommandContext.SelectedChannel = channelNode.Channel;
            }
            
            base.OnAfterSelect (e);
        }

        private void OnAfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            string label = e.Label;
            // A null label means the edit was cancelled, so the channel name stays as it was.
            if(label==null) {
                return;
            }
            Channel channel = ChannelTreeNode.ChannelFromNode(e.Node);
            if(channel==null) {
                return;
            }
            channel.Name = label;
        }

        /// <summary>
        ///    Handles right-click to activate a contextmenu.
        /// </summary>
        protected override void OnMouseUp (MouseEventArgs e)
        {
            // pop up the menu on the item under the mouse
            if(cm!=null && CommandContext!=null && e.Button==MouseButtons.Right) {
                // Mouse coordinates are already client-relative here, unlike drag events, which
                // GetChannelAt converts from screen coordinates.
                Point pt = new Point(e.X,e.Y);
                ChannelTreeNode node = GetNodeAt(pt) as ChannelTreeNode;
                if(node!=null) {
                    // make sure that the node is the focus node
                    CommandContext.SelectedChannel = node.Channel;
                    // The node under the cursor is selected in the context before the menu opens,
                    // so the commands act on the right-clicked channel.
                    cm.Show(this,pt);
                }
            }

            base.OnMouseUp (e);
        }


        #region drag/drop
        protected override void OnItemDrag(ItemDragEventArgs e)
        {
            ChannelTreeNode node = e.Item as ChannelTreeNode;
            if(node!=null && node.Channel!=null) {
                Channel channel = node.Channel;
                // The allowed effects are the union of the channel's move and copy rights. A
                // channel with neither right starts no drag at all.
                DragDropEffects de = DragDropEffects.None;
                if(channel.CanMove) {
                    de |= DragDropEffects.Move;
                }
                if(channel.CanCopy) {
                    de |= DragDropEffects.Copy;
                }
                if(de!=DragDropEffects.None) {
                    DoDragDrop(channel,de);
                }
            }
            base.OnItemDrag (e);
        }

        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            DragDropCore(drgevent,true);
            base.OnDragEnter (drgevent);
        }

        protected override void OnDragOver(DragEventArgs drgevent)
        {
            DragDropCore(drgevent,true);
            base.OnDragOver (drgevent);
        }

        protected override void OnDragDrop (DragEventArgs drgevent)
        {
            DragDropCore(drgevent,false);
            base.OnDragDrop (drgevent);
        }

        /// <summary>
        /// A single routine serves enter, over and drop: with fTestOnly true it only sets e.Effect,
        /// and with false it performs the action. Data formats are tried in turn: files, then a
        /// browser URL, then a Channel object.
        /// </summary>
        private void DragDropCore(DragEventArgs e, bool fTestOnly) 
        {
            IDataObject d = e.Data;

            // file drag/drop
            string[] s = (string[])d.GetData(DataFormats.FileDrop);
            if(s!=null && s.Length>0) {
                Import(e,s,fTestOnly);
                return;
            }

            // url from browsers
            Stream streamData = (Stream)d.GetData("UniformResourceLocator");
            if(streamData!=null) {
                StreamReader sr = new StreamReader(streamData,System.Text.Encoding.Default);
                string uri = sr.ReadToEnd();
                sr.Close();
                // Strips NUL padding and surrounding whitespace or line breaks left in the
                // shortcut data before the text is used as a URI.
                uri = uri.Trim('\x00',' ','\r','\n');
                Import(e,uri,fTestOnly);
                return;
            }

            // potential move operation
            Channel src = (Channel)d.GetData(typeof(Channel).ToString());
            if(src!=null) {
                MoveChannel(e,src,fTestOnly);
            }
        }

        /// <summary>
        /// Every path is tested or imported against the same drop point. The effect that remains is
        /// the one set by the last path.
        /// </summary>
        private void Import(DragEventArgs e, string[] paths, bool fTestOnly) 
        {
            foreach(string path in paths) {
                Import(e,path,fTestOnly);
            }
        }

        private void Import(DragEventArgs e, string path, bool fTestOnly) 
        {
            // Drops that land outside any node fall back to the root channel.
            Channel channel = GetChannelAt(new Point(e.X,e.Y));
            if(channel==null) {
                channel = News.RootChannel;
            }
            if(channel==null || !channel.CanAddUri) {
                e.Effect = DragDropEffects.None;
                return;
            }
            // Link is the only effect offered for imports; a target that refuses URIs reports None
            // instead.
            e.Effect = DragDropEffects.Link;
            if(fTestOnly) {
                return;
            }

            // can't wrap the channel here, we are in the wrong thread
            channel = channel.AddChannel(FindForm(),null,path);
            if(channel==null) {
                return;
            }
            CommandContext.SelectedChannel = channel;
            channel.BeginUpdate(false);
        }

        /// <summary>
        /// Copy is chosen only when Ctrl is held and copying is allowed. Otherwise a move is tried,
        /// so Ctrl over a target that refuses copies but accepts moves still moves. If neither is
        /// allowed the effect stays None, and the drop does nothing.
        /// </summary>
        private void MoveChannel(DragEventArgs e, Channel src, bool fTestOnly) 
        {
            Channel dst = GetChannelAt(new Point(e.X,e.Y));
            e.Effect = DragDropEffects.None;
            if(dst==null) {
                return;
            }

            if((ModifierKeys&Keys.Control)!=0 && src.CanCopyTo(dst)) {
                e.Effect = DragDropEffects.Copy;
            }
            else if(src.CanMoveTo(dst)) {
                e.Effect = DragDropEffects.Move;
            }
            if(fTestOnly) {
                return;
            }

            try {
                switch(e.Effect) {
                    case DragDropEffects.Move:
                        src.MoveTo(dst);
                        SelectedChannel = null;
                        // Reselecting src looks its node up again through its new parent chain, so
                        // the selection follows the moved channel.
                        SelectedChannel = src;
                        break;
                    case DragDropEffects.Copy:
                        src.CopyTo(dst);
                        break;
                }
            }
            catch(Exception ex) {
                // Move and copy failures are shown as an error box titled with the form's caption
                // instead of being thrown out of the drop handler.
                MessageBox.Show(this,ex.Message,this.FindForm().Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }

        private Channel GetChannelAt(Point pt)
        {
            // Drag event coordinates are screen-based and must be made client-relative before
            // calling GetNodeAt.
            pt = PointToClient(pt);
            return(ChannelTreeNode.ChannelFromNode(GetNodeAt(pt)));
        }
        #endregion

        /// <summary>
        /// Advances the selection to the next sibling, optionally marking the current channel read
        /// first. With no next sibling it falls back to the next visible node, which for an
        /// expanded last child is its own first child.
        /// </summary>
        public void MoveToNextNode()
        {
            TreeNode node = SelectedNode;
            if(node==null) {
                return;
            }

            // not the following is happening on the UI thread, so all notifications
            // of the operation have completed at this point.

            // maybe mark it as read.
            if(News.UserOptions.IsMarkReadOnNextChannel) {
                Channel channel = ChannelTreeNode.ChannelFromNode(node);
                if(channel!=null) {
                    CommandContext.Execute(CommandType.MarkReadAll);
                }
            }

            // go to the next node
            TreeNode next = node.NextNode;
            // Example: the last child of a collapsed folder has no NextNode, so it moves to
            // whatever node is visible next in the tree.
            if(next==null) {
                next = node.NextVisibleNode;
            }
            if(next!=null) {
                SelectedNode = next;
            }
        }

        #region CheckBox flags
        private Channel.Flags _flags = Channel.Flags.None;
        [DefaultValue(Channel.Flags.None)]
        public Channel.Flags Flags {
            get {
                return(_flags);
            }
            // Any flag other than None turns checkboxes on, and None turns them off.
            set {
                _flags = value;
                bool fCheck = _flags!=Channel.Flags.None;
                // Check states are loaded from the channels only when checkboxes change from off
                // to on.
                if(CheckBoxes!=fCheck) {
                    CheckBoxes = fCheck;
                    if(fCheck) {
                        ChannelTreeNode.LoadFlags(Nodes);
                    }
                }
            }
        }

        protected override void OnAfterCheck(TreeViewEventArgs e)
        {
            // Runs after the base handler has raised AfterCheck, then asks the node to keep
            // related check states consistent.
            base.OnAfterCheck (e);
            ChannelTreeNode channelTreeNode = e.Node as ChannelTreeNode;
            if(channelTreeNode!=null) {
                channelTreeNode.EnsureCheckedConsistency();
            }
        }

        /// <summary>
        /// Writes the checkbox states of the whole tree back, using the counterpart of the
        /// LoadFlags call in the Flags setter.
        /// </summary>
        public void SaveFlags()
        {
            ChannelTreeNode.SaveFlags(Nodes);
        }
        #endregion
    }
}
